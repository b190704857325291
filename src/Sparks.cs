/*
 * Draws a fixed set of glowing sparks, each a halo ellipse under a core ellipse, at positions,
 * radii and peak opacities taken from a table. When motion is enabled, a per-frame handler moves
 * each spark along its own looping life. A spark drifts upward with a sideways sway, fading in and
 * out, then restarts with fresh random drift values. The handler is attached only while the canvas
 * is loaded. With motion off, the sparks stay still at their table positions and opacities.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace EmberSetup
{
    // The ember-spark field on the welcome panel.
    internal class Sparks : Canvas
    {
        /// <summary>
        /// Freezing makes the brush immutable, so one instance can fill every ellipse without
        /// change tracking.
        /// </summary>
        private static System.Windows.Media.Brush Frozen(System.Windows.Media.Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        // x, y, hr, ho, cr, co
        private static readonly double[][] Src = new double[][] {
            new double[]{111.787,73.24,2.427,0.088,0.933,0.49},
            new double[]{145.76,97.293,1.109,0.131,0.427,0.73},
            new double[]{65.973,104.92,1.082,0.09,0.416,0.5},
            new double[]{127.947,148.92,0.901,0.103,0.347,0.57},
            new double[]{160.373,162.467,1.345,0.121,0.517,0.67},
            new double[]{216.213,61.56,2.981,0.11,1.147,0.61},
            new double[]{83.093,69.507,1.775,0.162,0.683,0.9},
            new double[]{88.907,121.453,1.872,0.117,0.72,0.65},
            new double[]{147.627,63.373,1.303,0.101,0.501,0.56},
            new double[]{168.853,104.227,1.511,0.139,0.581,0.77},
            new double[]{132.533,89.933,2.496,0.149,0.96,0.83},
            new double[]{99.04,120.653,1.706,0.167,0.656,0.93},
            new double[]{176.693,88.6,2.857,0.092,1.099,0.51},
            new double[]{126.88,141.133,0.985,0.13,0.379,0.72},
            new double[]{66.293,131.16,1.941,0.139,0.747,0.77},
            new double[]{200.053,91.48,2.302,0.14,0.885,0.78}
        };

        private static readonly Brush Halo = Frozen(Color.FromRgb(0xff, 0x6a, 0x1a));
        private static readonly Brush Core = Frozen(Color.FromRgb(0xff, 0xb5, 0x47));

        /// <summary>
        /// Born and Life are in seconds on the canvas stopwatch. Jitter, Sway and Rise are pixel
        /// offsets. Phase is the starting angle of the sway.
        /// </summary>
        private class Spark
        {
            public double[] Parameters;
            public Ellipse HaloEllipse, CoreEllipse;
            public TranslateTransform Move;
            public double Born, Life, Phase, Jitter, Sway, Rise;
        }

        private readonly List<Spark> sparks = new List<Spark>();
        private readonly Random rnd = new Random();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private bool running;

        public Sparks()
        {
            IsHitTestVisible = false;
            Width = 280;
            Height = 480;
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Top;

            for (int i = 0; i < Src.Length; i++)
            {
                var s = new Spark { Parameters = Src[i] };
                s.HaloEllipse = new Ellipse { Width = s.Parameters[2] * 2, Height = s.Parameters[2] * 2, Fill = Halo, Opacity = s.Parameters[3] };
                s.CoreEllipse = new Ellipse { Width = s.Parameters[4] * 2, Height = s.Parameters[4] * 2, Fill = Core, Opacity = s.Parameters[5] };
                // One transform is shared by the halo and the core, so a single write in Tick
                // moves both together.
                s.Move = new TranslateTransform(s.Parameters[0], s.Parameters[1]);
                s.HaloEllipse.RenderTransform = s.Move;
                s.CoreEllipse.RenderTransform = s.Move;
                // Position at the ellipse origin so translate names the
                // centre — putting Left/Top on the translate as well would
                // offset it twice.
                SetLeft(s.HaloEllipse, -s.Parameters[2]);
                SetTop(s.HaloEllipse, -s.Parameters[2]);
                SetLeft(s.CoreEllipse, -s.Parameters[4]);
                SetTop(s.CoreEllipse, -s.Parameters[4]);
                Children.Add(s.HaloEllipse);
                Children.Add(s.CoreEllipse);
                sparks.Add(s);
            }

            // Without motion, no life cycle is seeded and no frame handler is ever attached.
            if (!Motion.On) return;
            // A random phase back-dates each birth. With Life 8 and phase 0.5, Born is -4, so that
            // spark starts halfway through its life.
            for (int i = 0; i < sparks.Count; i++) Respawn(sparks[i], 0, rnd.NextDouble());
            // The running flag stops repeated Loaded events from adding Tick twice. Unloaded
            // detaches it, because the static Rendering event would otherwise keep calling and
            // referencing this canvas.
            Loaded += delegate
            {
                if (!running) { running = true; CompositionTarget.Rendering += Tick; }
            };
            Unloaded += delegate
            {
                if (running) { running = false; CompositionTarget.Rendering -= Tick; }
            };
        }

        // Fresh life cycle. Lifetimes 6–9s with offset births so the ambient
        // field never empties or pulses in unison.
        private void Respawn(Spark s, double now, double phase)
        {
            s.Life = 6 + rnd.NextDouble() * 3;
            s.Born = now - phase * s.Life;
            // Jitter is a fixed horizontal offset of up to ±4 px, Sway is a 1.5–3 px amplitude,
            // and Rise is 26–36 px of total upward travel.
            s.Jitter = (rnd.NextDouble() - 0.5) * 8;
            s.Phase = rnd.NextDouble() * Math.PI * 2;
            s.Sway = 1.5 + rnd.NextDouble() * 1.5;
            s.Rise = 26 + rnd.NextDouble() * 10;
        }

        private void Tick(object sender, EventArgs e)
        {
            double now = clock.Elapsed.TotalSeconds;
            for (int i = 0; i < sparks.Count; i++)
            {
                Spark s = sparks[i];
                // t is the fraction of the current life already used, from 0 to just under 1.
                double t = (now - s.Born) / s.Life;
                // Respawning with phase 0 sets Born to now, so time past the end of the old life
                // is dropped.
                if (t >= 1) { Respawn(s, now, 0); t = 0; }
                // Opacity ramps up over the first 25% of life, holds, and falls over the last 35%.
                // At t = 0.8 the ramp gives 0.571, and smoothing turns that into about 0.606.
                double op = t < 0.25 ? t / 0.25 : (t > 0.65 ? (1 - t) / 0.35 : 1);
                op = op * op * (3 - 2 * op); // ease the fade itself
                // The sway completes 1.2 sine cycles per life, around the table x shifted by
                // Jitter.
                s.Move.X = s.Parameters[0] + s.Jitter + Math.Sin(s.Phase + t * Math.PI * 2 * 1.2) * s.Sway;
                // The spark starts Rise/2 below its table y and ends Rise/2 above it. With Rise 30
                // it goes from +15 to -15, passing the table point at mid-life.
                s.Move.Y = s.Parameters[1] + (0.5 - t) * s.Rise;
                // The table opacities act as peaks, scaled by the eased fade.
                s.HaloEllipse.Opacity = s.Parameters[3] * op;
                s.CoreEllipse.Opacity = s.Parameters[5] * op;
            }
        }
    }
}
