// Stand-in for the application core's stage position: any axis may be unknown (null).
namespace Rendario.Applications.Perseus.Base.Types
{
    public class Position
    {
        public Position()
        {
        }

        public Position(double xMeters, double yMeters)
            : this(Length.FromMeters(xMeters), Length.FromMeters(yMeters))
        {
        }

        public Position(Length x, Length y)
        {
            X = x;
            Y = y;
        }

        public Position(Length? stageX, Length? stageY, Length? stageZ, Angle? stageR)
            : this(stageX, stageY, stageZ, stageR, null, null)
        {
        }

        public Position(Length? x, Length? y, Length? z, Angle? r, Angle? t, Angle? s)
        {
            X = x;
            Y = y;
            Z = z;
            R = r;
            T = t;
            S = s;
        }

        public Length? X { get; set; }

        public Length? Y { get; set; }

        public Length? Z { get; set; }

        public Angle? R { get; set; }

        public Angle? T { get; set; }

        public Angle? S { get; set; }

        public Angle? AT { get; set; }

        public Angle? BT { get; set; }

        public Rendario.Types.PointLength ToPointLength()
        {
            return new Rendario.Types.PointLength((X ?? default(Length)).ToRendarioType(), (Y ?? default(Length)).ToRendarioType());
        }

        public Rendario.Applications.SAL.Position ToSal()
        {
            return new Rendario.Applications.SAL.Position(X?.ToQuantity(), Y?.ToQuantity(), Z?.ToQuantity(), R?.ToQuantity(), T?.ToQuantity());
        }
    }
}
