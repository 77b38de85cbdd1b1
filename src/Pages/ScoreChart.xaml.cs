/*
 * Chart of the live scores: one line per instrument code, the newest point at the right edge,
 * positive scores above the zero line and negative ones below it, scaled to the meters' range of
 * 15.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TellaLor.Pages
{
    public partial class ScoreChart : UserControl
    {
        /// <summary>
        /// Horizontal pixels between neighbouring points; with the canvas width it sets how many of
        /// the newest points fit.
        /// </summary>
        private const double Step = 6;
        /// <summary>
        /// A score of plus or minus 15 reaches the top or bottom edge; larger scores are drawn past
        /// it.
        /// </summary>
        private const double MaxScore = 15;
        /// <summary>
        /// Each code keeps at most 1000 points, the oldest dropped first.
        /// </summary>
        private const int MaxPoints = 1000;
        private static readonly Brush[] Palette = { Brushes.Gold, Brushes.Aqua, Brushes.Orchid, Brushes.Orange, Brushes.White, Brushes.LightGreen };
        /// <summary>
        /// Points per code in arrival order; the order codes were first added gives each line its
        /// colour and its label row.
        /// </summary>
        private readonly Dictionary<string, List<int>> series = new Dictionary<string, List<int>>();

        public ScoreChart()
        {
            InitializeComponent();
        }

        public void AddPoint(string code, int value)
        {
            if (!series.TryGetValue(code, out var points))
            {
                points = series[code] = new List<int>();
            }
            points.Add(value);
            if (points.Count > MaxPoints)
            {
                points.RemoveAt(0);
            }
            Draw();
        }

        private void Draw()
        {
            double width = chartCanvas.ActualWidth;
            double zero = chartCanvas.ActualHeight / 2;
            // For a width of 600, 600 / 6 + 1 = 101 points fit, spanning x = 0 to 600.
            int fit = (int)(width / Step) + 1;
            chartCanvas.Children.Clear();
            chartCanvas.Children.Add(new Line { X1 = 0, X2 = width, Y1 = zero, Y2 = zero, Stroke = Brushes.Gray });
            int colour = 0;
            foreach (var item in series)
            {
                // Colours repeat after the sixth code.
                var brush = Palette[colour++ % Palette.Length];
                var shown = item.Value.Skip(Math.Max(0, item.Value.Count - fit)).ToList();
                var line = new Polyline { Stroke = brush, StrokeThickness = 1.5 };
                for (int i = 0; i < shown.Count; i++)
                {
                    // Height 200 puts zero at 100: score 15 gives y = 100 - 15 / 15 * 100 = 0, and
                    // score -6 gives 100 + 40 = 140.
                    line.Points.Add(new Point(width - (shown.Count - 1 - i) * Step, zero - shown[i] / MaxScore * zero));
                }
                chartCanvas.Children.Add(line);
                var label = new TextBlock { Text = item.Key, Foreground = brush };
                Canvas.SetLeft(label, 5);
                // colour was already advanced above, so colour - 1 is this code's row, 15 pixels
                // apart.
                Canvas.SetTop(label, 15 * (colour - 1));
                chartCanvas.Children.Add(label);
            }
        }
    }
}
