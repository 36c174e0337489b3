/*
 * Holds one neighbouring tile of an alignment view: its image, position, border colour and
 * validity flag, all loaded from the parent view model for the tile's side. Update and Undo pull
 * the stored values from the parent. Setting Position marks the tile as manually moved and valid.
 * ApplyChanges then writes back only what differs from the parent. The tile owns its image and
 * disposes it when the image is replaced and when the tile is disposed.
 */
using System;

using System.Drawing;

using System.Windows.Media;

using Color = System.Windows.Media.Color;



using Rendario.Applications.Perseus.Project;

using Rendario.Imaging;

using Rendario.Stitching.Types;



using Maps.Common.Types;

using Maps.Plugins.Interfaces;

using Maps.Plugins.Services;

using Maps.Plugins.ViewModels;



namespace Maps.UI.ViewModels

{

    public class AlignmentTile : ViewModelBase

    {

        private readonly TileAlignmentViewModel parent;

        private PointF position;

        private RawImage image;

        private bool moved;

        private bool isValid;

        private Color borderColor;

        private bool available;



        /// <summary>
        /// The side given here never changes afterwards. It selects the image by TilePosition and
        /// the stored alignment data through AdjacentPosition.
        /// </summary>
        public AlignmentTile(TileAlignmentViewModel parent, TilePosition neighborPosition)

        {

            this.parent = parent;

            NeighborPosition = neighborPosition;

            UndoCommand = new MapsCommand(_ => Undo());

        }



        public void Update()

        {

            // Cleared first so a reload discards any unapplied manual move, even when the image
            // then fails to load.
            Moved = false;

            try

            {

                Image = parent.GetTileImage(NeighborPosition);

            }

            catch (Exception exception)

            {

                // A read failure is logged and treated like a missing image, so the tile becomes
                // unavailable instead of throwing.
                Log.Error("Cannot read tile image", exception);

                Image = null;

            }



            Available = Image != null;



            // Without an image, position, colour and validity keep their previous values.
            if (Available)

            {

                SetPosition(parent.GetTilePosition(AdjacentPosition));

                BorderColor = parent.GetTileColor(AdjacentPosition);

                IsValid = parent.GetIsValid(AdjacentPosition);

            }

        }



        /// <summary>
        /// Maps the tile's side to the parent's key; any other TilePosition becomes
        /// AdjacentPosition.Invalid.
        /// </summary>
        private AdjacentPosition AdjacentPosition => NeighborPosition == TilePosition.Left ? AdjacentPosition.Left :

            NeighborPosition == TilePosition.Top ? AdjacentPosition.Top :

            NeighborPosition == TilePosition.Right ? AdjacentPosition.Right :

            NeighborPosition == TilePosition.Bottom ? AdjacentPosition.Bottom : AdjacentPosition.Invalid;



        public TilePosition NeighborPosition { get; private set; }



        /// <summary>
        /// Setting this from the view counts as a manual edit: the border takes the parent's manual
        /// colour, the tile becomes valid, and Moved makes ApplyChanges push the position back.
        /// </summary>
        public PointF Position { get => position;

            set

            {

                SetPosition(value);

                BorderColor = parent.TileManualColor;

                IsValid = true;

                Moved = true;

            }

        }



        /// <summary>
        /// Changes the position without the manual-edit side effects, for values read from the
        /// parent.
        /// </summary>
        private void SetPosition(PointF value)

        {

            if (position != value)

            {

                position = value;

                OnPropertyChanged(nameof(Position));

            }

        }



        public RawImage Image

        {

            get => image;

            set

            {

                // Reassigning the same instance does nothing, while a different one disposes the
                // old image first.
                if (image != value)

                {

                    image?.Dispose();

                    image = value;

                    OnPropertyChanged(nameof(Image));

                }

            }

        }



        public bool Moved

        {

            get => moved;

            set

            {

                if (moved != value)

                {

                    moved = value;

                    OnPropertyChanged(nameof(Moved));

                }

            }

        }



        public bool IsValid

        {

            get => isValid;

            set

            {

                if (isValid != value)

                {

                    isValid = value;

                    OnPropertyChanged(nameof(IsValid));

                }

            }

        }



        public Color BorderColor

        {

            get => borderColor;

            private set

            {

                if (borderColor != value)

                {

                    borderColor = value;

                    OnPropertyChanged(nameof(BorderColor));

                }

            }

        }



        public bool Available

        {

            get => available;

            private set

            {

                if (available != value)

                {

                    available = value;

                    OnPropertyChanged(nameof(Available));

                }

            }

        }



        public IMapsCommand UndoCommand { get; }



        /// <summary>
        /// Drops a manual edit by reloading position, colour and validity from the parent; an
        /// unavailable tile is left as it is.
        /// </summary>
        public void Undo()

        {

            if (Available)

            {

                Moved = false;

                SetPosition(parent.GetTilePosition(AdjacentPosition));

                BorderColor = parent.GetTileColor(AdjacentPosition);

                IsValid = parent.GetIsValid(AdjacentPosition);

            }

        }



        public bool ApplyChanges()

        {

            var hasChanges = false;



            if (Available)

            {

                // Validity is compared with the parent's value rather than tracked by a flag, so
                // toggling it back to the stored value counts as no change.
                if (parent.GetIsValid(AdjacentPosition) != IsValid)

                {

                    parent.SetTileIsValid(AdjacentPosition, IsValid);

                    hasChanges = true;

                }



                if (Moved)

                {

                    parent.SetTilePosition(AdjacentPosition, Position);

                    hasChanges = true;

                }

            }



            return hasChanges;

        }



        /// <summary>
        /// Refreshes only the image and availability, leaving position, validity and Moved
        /// untouched, unlike Update.
        /// </summary>
        public void UpdateImage()

        {

            try

            {

                Image = parent.GetTileImage(NeighborPosition);

            }

            catch (Exception exception)

            {

                Log.Error("Cannot read tile image", exception);

                Image = null;

            }



            Available = Image != null;

        }



        protected override void OnDispose(bool disposing)

        {

            if (disposing)

            {

                image?.Dispose();

            }



            base.OnDispose(disposing);

        }

    }

}
