using System;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.ComponentModel;

namespace Maps.UI.Views.Controls
{
    /// <summary>
    /// Interaction logic for ProcessingIconControl.xaml
    /// </summary>
    public partial class ProcessingIconControl : UserControl
    {
        public static readonly DependencyProperty CellsProperty = DependencyProperty.Register("Cells", typeof(ProcessIconLoadingCells), typeof(ProcessingIconControl), new PropertyMetadata(ProcessIconLoadingCells.Four));
        public static readonly DependencyProperty AnimationDurationProperty = DependencyProperty.Register("AnimationDuration", typeof(Duration), typeof(ProcessingIconControl), new PropertyMetadata(new Duration(new TimeSpan(0, 0, 1))));
        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register("Command", typeof(ICommand), typeof(ProcessingIconControl), new PropertyMetadata(null));
        public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register("CommandParameter", typeof(object), typeof(ProcessingIconControl), new PropertyMetadata(null));
        public static readonly DependencyProperty BrushProperty = DependencyProperty.Register("Brush", typeof(Brush), typeof(ProcessingIconControl), new PropertyMetadata(new SolidColorBrush(Colors.Black)));
        public static readonly DependencyProperty SelectedProperty = DependencyProperty.Register("Selected", typeof(bool), typeof(ProcessingIconControl), new PropertyMetadata(false));
        public static readonly DependencyProperty AnimationStyleProperty = DependencyProperty.Register("AnimationStyle", typeof(ProcessIconAnimationOrder), typeof(ProcessingIconControl), new PropertyMetadata(ProcessIconAnimationOrder.Default));
        public static readonly DependencyProperty CellShapeProperty = DependencyProperty.Register("CellShape", typeof(ProcessIconCellShape), typeof(ProcessingIconControl), new PropertyMetadata(ProcessIconCellShape.Rectangle));


        public ProcessIconLoadingCells Cells
        {
            get { return (ProcessIconLoadingCells)GetValue(CellsProperty); }
            set { SetValue(CellsProperty, value); }
        }

        public Duration AnimationDuration
        {
            get { return (Duration)GetValue(AnimationDurationProperty); }
            set { SetValue(AnimationDurationProperty, value); }
        }

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public Brush Brush
        {
            get { return (Brush)GetValue(BrushProperty); }
            set { SetValue(BrushProperty, value); }
        }

        public bool Selected
        {
            get { return (bool)GetValue(SelectedProperty); }
            set { SetValue(SelectedProperty, value); }
        }

        public ProcessIconAnimationOrder AnimationStyle
        {
            get { return (ProcessIconAnimationOrder)GetValue(AnimationStyleProperty); }
            set { SetValue(AnimationStyleProperty, value); }
        }

        public ProcessIconCellShape CellShape
        {
            get { return (ProcessIconCellShape)GetValue(CellShapeProperty); }
            set { SetValue(CellShapeProperty, value); }
        }

        // an array with setIds containing arrays with the order of cell to be display
        private int[][] SingleCellOrder = new int[][]{new int[]{0},new int[]{0},new int[]{0}};
        /// <summary>
        /// Each row is a set indexed by (int)AnimationStyle, so the enum must have no more values
        /// than there are rows here; each row must list every cell index exactly once, numbered row
        /// by row from the top left.
        /// </summary>
        private int[][] FourCellOrder = new int[][]{new int[]{0,1,2,3}, new int[]{0,1,3,2}, new int[]{0,1,3,2}};
        private int[][] NineCellOrder = new int[][] { new int[] { 0, 1, 2, 3, 4, 5, 6, 7, 8 }, new int[] { 0, 1, 2, 5, 4, 3, 6, 7, 8 }, new int[] { 0, 1, 2, 5, 8, 7, 6, 3, 4 } };
        private int[][] SixteenCellOrder = new int[][] { new int[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 }, new int[] { 0, 1, 2, 3, 7, 6, 5, 4, 8, 9, 10, 11, 15, 14, 13, 12 }, new int[] { 0, 1, 2, 3, 7, 11, 15, 14, 13, 12, 8, 4, 5, 6, 10, 9 } };

        public ProcessingIconControl()
        {
            this.InitializeComponent();
            // when the brush changes we need to update the animations so that which use the
            // old brush get changed to the new brush
            var brushDescriptor = DependencyPropertyDescriptor.FromProperty(BrushProperty, typeof(ProcessingIconControl));
            EventHandler brushChanged = (sender, args) =>
            {
                // Only the Fill of cells already built is changed, so the running storyboards keep
                // going without a restart.
                UpdateAnimations();
            };

            // The grid is built on Loaded, so Cells, AnimationStyle, CellShape, AnimationDuration,
            // Width and Height are read then; later changes to them do not rebuild the cells. Each
            // Loaded event replaces the grid in MainGrid.
            Loaded += (sender, args) =>
            {
                // set up the animations
                MainGrid.Children.Clear();
                SetupAnimations();
                brushDescriptor.RemoveValueChanged(this, brushChanged);
                brushDescriptor.AddValueChanged(this, brushChanged);
            };

            Unloaded += (sender, args) =>
            {
                brushDescriptor.RemoveValueChanged(this, brushChanged);
            };
        }

        private void SetupAnimations()
        {
            // square up the cell counts
            var cellCount = (int)Cells;
            // Cells is assumed to be a perfect square, so the cast back from the root gives an
            // exact side length: 16 gives 4 by 4.
            var sqrt = (int)Math.Sqrt(cellCount);
            var rowCount = sqrt;
            var colCount = sqrt;

            Grid grid = new Grid();
            ColumnDefinition[] columns = GetColumns(colCount);
            RowDefinition[] rows = GetRows(rowCount);
            int[][] cellOrder = null;

            // create grid cell order
            // it is set up in such a way that 'mostly' there are no repeats, but there will be
            // a few for 9 and 16, but apparently it is not easy to see.  With the right animation
            // curves you can eliminate the repeats with little modification here.
            switch (Cells)
            {
                // Only the first count rows and columns are used because each case builds a grid
                // of exactly its own side length.
                case ProcessIconLoadingCells.One:
                    grid = new Grid { RowDefinitions = { rows[0] }, ColumnDefinitions = { columns[0] } };
                    cellOrder = SingleCellOrder;
                    break;
                case ProcessIconLoadingCells.Four:
                    grid = new Grid { RowDefinitions = { rows[0], rows[1] }, ColumnDefinitions = { columns[0], columns[1] } };
                    cellOrder = FourCellOrder;
                    break;
                case ProcessIconLoadingCells.Nine:
                    grid = new Grid { RowDefinitions = { rows[0], rows[1], rows[2] }, ColumnDefinitions = { columns[0], columns[1], columns[2] } };
                    cellOrder = NineCellOrder;
                    break;
                case ProcessIconLoadingCells.Sixteen:
                    grid = new Grid { RowDefinitions = { rows[0], rows[1], rows[2], rows[3] }, ColumnDefinitions = { columns[0], columns[1], columns[2], columns[3] } };
                    cellOrder = SixteenCellOrder;
                    break;
                default:
                    throw new InvalidOperationException(String.Format("Cells was out of range. Must be ProcessIconLoadingCells value and it was {0}.", Cells));
            }

            // setup the cells
            MainGrid.Children.Add(grid);

            // calculate the times for each cell
            var diff = (AnimationDuration.TimeSpan.TotalMilliseconds) / cellCount;
            var cellDelays = new Duration[cellCount];
            cellDelays[0] = new Duration(new TimeSpan());
            for(var i = 1; i < cellCount; i++)            
                cellDelays[cellOrder[(int)AnimationStyle][i]] = new Duration(new TimeSpan(0, 0, 0, 0, (int)diff * i));
            
            // setup shapes
            Shape[] shapes = new Shape[cellCount];
            for (int i = 0; i < cellCount; i++)
            {
                Shape shape = null; // create in case future support is something new
                // A CellShape value with no case here leaves shape null.
                switch (CellShape)
                {
                    case ProcessIconCellShape.Rectangle:
                        shape = new Rectangle();
                        break;
                    case ProcessIconCellShape.Ellipse:
                        shape = new Ellipse();
                        break;
                }

                // setup shape
                shape.Fill = Brush;
                shape.Opacity = 0;
                // Width and Height are the control's set size; left unset they are NaN, and the
                // cells then get a NaN size.
                shape.Width = Width / colCount;
                shape.Height = Height / rowCount;

                // animation fadeout starting opacity to ending
                var fromOpacity = 1.0;
                var toOpacity = 0.0;
                // add 50% to the duration since opacity 0 cells are included now
                var fadeOutAnimstion = new DoubleAnimation(fromOpacity, toOpacity,new Duration(new TimeSpan(0, 0, 0, 0, (int)(AnimationDuration.TimeSpan.TotalMilliseconds * 1.5))));

                // attach the fade out and delay as proscribed by the animation style
                var fadeOutStoryBoard = new Storyboard {
                    BeginTime = cellDelays[i].TimeSpan,
                    RepeatBehavior = RepeatBehavior.Forever
                };
                Storyboard.SetTarget(fadeOutAnimstion, shape);
                Storyboard.SetTargetProperty(fadeOutAnimstion, new PropertyPath(UIElement.OpacityProperty));
                fadeOutStoryBoard.Children.Add(fadeOutAnimstion);
                
                // attach fade out animation to the shape
                shape.Loaded += (sender, args) =>
                {
                    shape.BeginStoryboard(fadeOutStoryBoard);
                };

                // add the shape for later use
                shapes[i] = shape;
            }

            // setup grid columns
            var count = 0;
            // Shapes are placed row by row, so shape index n sits at row n / colCount, column n %
            // colCount, which is the numbering the order arrays use.
            for (var row = 0; row < rowCount; ++row)
                for (var col = 0; col < colCount; ++col)
                {
                    Grid.SetRow(shapes[count], row);
                    Grid.SetColumn(shapes[count], col);
                    ++count;
                }

            // add shapes to grid
            foreach (var shape in shapes)
                grid.Children.Add(shape);
        }

        private RowDefinition[] GetRows(int count)
        {
            var rows = new RowDefinition[count];
            for (var index = 0; index < count; ++index)
            {
                rows[index] = new RowDefinition();
                rows[index].Height = GridLength.Auto;
            }
            return rows;
        }

        private ColumnDefinition[] GetColumns(int count)
        {
            var columns = new ColumnDefinition[count];
            for (var index = 0; index < count; ++index)
            {
                columns[index] = new ColumnDefinition();
                columns[index].Width = GridLength.Auto;
            }
            return columns;
        }

        /// <summary>
        /// Bound to PreviewMouseUp on MainGrid, so any mouse button released over the icon runs the
        /// command when CanExecute allows it.
        /// </summary>
        private void ExecuteCommand(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (Command != null && Command.CanExecute(CommandParameter))
                Command.Execute(CommandParameter);
        }

        private void UpdateAnimations()
        {
            // NOTE!!!!!!!!!!!!!!
            // Below is a bit of a bandaid. This assumes the content is set up as in SetupAnimations()
            // which may not be desirable in the longer term, but will likely suffice for the short term
            // and getting the desired functionality.
            if (MainGrid.Children.Count > 0)
                if (MainGrid.Children[0] as Grid is Grid shapesGrid)
                    for (var shapeIndex = 0; shapeIndex < shapesGrid.Children.Count; ++shapeIndex)
                        if (shapesGrid.Children[shapeIndex] as Shape is Shape shape)
                            shape.Fill = Brush;
        }
    }
}
