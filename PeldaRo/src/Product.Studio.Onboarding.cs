/*
 * Builds and runs a first-run intro overlay of seven slides, indexed 0 to 6, drawn over the studio
 * panel. ShowOnboarding builds the layer once, with a sky backdrop, a stage and a navigation row,
 * and then renders slide 0. RenderSlide builds each slide through OnbSlide, which pairs
 * OnbPicture's artwork with a localized title and body, and then updates the dots, the button
 * labels and the sky tint. The Back and Next buttons and the arrow keys move between slides
 * through GoSlide. On the last slide, Next or Enter reports "intro_try", sets pendingTrialStart
 * and calls FinishOnboarding. The shared state is held in the onboardLayer, onboardStage,
 * onboardIndex, onboardBack, onboardNext and onboardDots fields.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace PeldaRo
{
    internal sealed partial class Studio : IDisposable
    {
        // ---- Onboarding: quiet, premium product intro ----
        private FrameworkElement OnbPicture(int i)
        {
            // Returns a 210 px tall artwork cell for slide i by branching on the index; any index
            // not handled by the 0 to 4 or 6 branches falls to the final collage branch. The 26 px
            // bottom margin is the gap above the slide title.
            Grid cell = new Grid { Height = 210, Margin = new Thickness(0, 0, 0, 26) };
            // Slides 0, 2, 3 and 6 share the snow bed; it is added first so it draws beneath
            // everything else in the cell, and its -26 bottom margin lets it spill down into the
            // cell's own 26 px margin.
            if (i == 0 || i == 2 || i == 3 || i == 6)
            {
                // cool snow bed behind the artwork
                Ellipse bed = new Ellipse { Width = 320, Height = 74, VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, 0, -26), IsHitTestVisible = false,
                    Fill = new RadialGradientBrush
                    {
                        Center = new Point(0.5, 0.3), GradientOrigin = new Point(0.5, 0.3), RadiusX = 0.5, RadiusY = 0.62,
                        GradientStops =
                        {
                            new GradientStop(Colors.White, 0.45),
                            new GradientStop(Color.FromRgb(232, 240, 250), 0.78),
                            new GradientStop(Color.FromArgb(0, 214, 229, 247), 1)
                        }
                    }
                };
                cell.Children.Add(bed);
            }

            // Slides 0 and 6 both show the portrait; slide 0 adds the glow, the idle motion and
            // the gift, and slide 6 adds the time token instead.
            if (i == 0 || i == 6)
            {
                if (i == 0)
                {
                    // soft reveal pool behind the mascot
                    Ellipse pool = new Ellipse { Width = 250, Height = 250, VerticalAlignment = VerticalAlignment.Bottom,
                        Margin = new Thickness(0, 0, 0, 10), IsHitTestVisible = false,
                        Fill = new RadialGradientBrush { GradientStops =
                        {
                            new GradientStop(Color.FromArgb(230, 255, 255, 255), 0),
                            new GradientStop(Color.FromArgb(90, 255, 255, 255), 0.55),
                            new GradientStop(Color.FromArgb(0, 255, 255, 255), 1)
                        } } };
                    // The pool is added before the portrait because a Grid draws later children on
                    // top, which keeps the glow behind the mascot.
                    cell.Children.Add(pool);
                }
                // the packaged portrait; slide 7 is the closing beat
                Image portrait = OnbImage(PipPortrait(), 190, 190);
                cell.Children.Add(portrait);
                if (i == 0)
                {
                    // The rotation comes first in the group and the offset second, so the vertical
                    // bob is applied after the tilt and stays straight up.
                    RotateTransform tilt = new RotateTransform();
                    TranslateTransform breathe = new TranslateTransform();
                    // A bottom-centre origin makes the sway pivot at the mascot's base instead of
                    // spinning it about its middle.
                    portrait.RenderTransformOrigin = new Point(0.5, 1);
                    portrait.RenderTransform = new TransformGroup { Children = { tilt, breathe } };
                    SineEase ease = new SineEase { EasingMode = EasingMode.EaseInOut };
                    // With AutoReverse, one full sway from -2.5 to 2.5 degrees and back lasts 4.4
                    // s, while the 1.1 s bob completes its round trip in 2.2 s, so the mascot bobs
                    // twice per sway.
                    tilt.BeginAnimation(RotateTransform.AngleProperty,
                        new DoubleAnimation(-2.5, 2.5, TimeSpan.FromSeconds(2.2))
                        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease });
                    breathe.BeginAnimation(TranslateTransform.YProperty,
                        new DoubleAnimation(0, -5, TimeSpan.FromSeconds(1.1))
                        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease });

                    // The gift prefers Gpu.GuideGift and otherwise falls back to winter-gift.png
                    // passed through GiftAnimation.ClosedIcon; if both give null, the gift is left
                    // out and the slide still renders.
                    ImageSource gift = Gpu.GuideGift;
                    if (gift == null)
                    {
                        BitmapSource raw = OnbArt("winter-gift.png");
                        if (raw != null) gift = GiftAnimation.ClosedIcon(raw);
                    }
                    if (gift != null)
                    {
                        Image present = OnbImage(gift, 68, 68);
                        present.HorizontalAlignment = HorizontalAlignment.Center;
                        present.VerticalAlignment = VerticalAlignment.Bottom;
                        // Centre alignment plus a 210 px left margin pushes the present to the
                        // right of the 190 px portrait, 6 px above the cell bottom.
                        present.Margin = new Thickness(210, 0, 0, 6);
                        TranslateTransform hop = new TranslateTransform();
                        // The first keyframes of both animations are linear from the base value,
                        // so starting the rotation at 8 degrees keeps the present still at rest
                        // until 1.7 s.
                        RotateTransform twinkle = new RotateTransform(8);
                        present.RenderTransformOrigin = new Point(0.5, 1);
                        present.RenderTransform = new TransformGroup { Children = { twinkle, hop } };
                        // Trace of one 2.6 s cycle: Y stays 0 until 1.7 s, rises to -14 (14 px up)
                        // by 1.95 s with an ease-out, lands back at 0 by 2.25 s with one bounce,
                        // then rests until 2.6 s and repeats, so the hop fills 0.55 s of every
                        // cycle.
                        DoubleAnimationUsingKeyFrames jump = new DoubleAnimationUsingKeyFrames
                        {
                            Duration = TimeSpan.FromSeconds(2.6), RepeatBehavior = RepeatBehavior.Forever
                        };
                        jump.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.7))));
                        jump.KeyFrames.Add(new EasingDoubleKeyFrame(-14, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.95)),
                                                                    new QuadraticEase { EasingMode = EasingMode.EaseOut }));
                        jump.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.25)),
                                                                    new BounceEase { Bounces = 1, Bounciness = 3, EasingMode = EasingMode.EaseOut }));
                        hop.BeginAnimation(TranslateTransform.YProperty, jump);
                        // This uses the same 2.6 s duration as the jump so the two timelines stay
                        // aligned: the lean is 8 degrees at rest, swings to -4 at the top of the
                        // hop (1.95 s), and eases back to 8 by 2.35 s, just after landing.
                        DoubleAnimationUsingKeyFrames wiggle = new DoubleAnimationUsingKeyFrames
                        {
                            Duration = TimeSpan.FromSeconds(2.6), RepeatBehavior = RepeatBehavior.Forever
                        };
                        wiggle.KeyFrames.Add(new LinearDoubleKeyFrame(8, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.7))));
                        wiggle.KeyFrames.Add(new EasingDoubleKeyFrame(-4, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.95)),
                                                                      new QuadraticEase { EasingMode = EasingMode.EaseOut }));
                        wiggle.KeyFrames.Add(new EasingDoubleKeyFrame(8, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.35)),
                                                                      new QuadraticEase { EasingMode = EasingMode.EaseInOut }));
                        twinkle.BeginAnimation(RotateTransform.AngleProperty, wiggle);
                        cell.Children.Add(present);
                    }
                }
                else
                {
                    // quiet "10:00" token over Pip
                    Border tok = new Border
                    {
                        Background = payBlue, CornerRadius = new CornerRadius(16),
                        Padding = new Thickness(14, 6, 14, 6),
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
                        Margin = new Thickness(150, 0, 0, 18),
                        Child = new TextBlock { Text = "10:00", Foreground = Brushes.White, FontSize = 18, FontWeight = FontWeights.Bold },
                        Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 5, Direction = 270, Opacity = 0.35, Color = Color.FromRgb(47, 116, 224) }
                    };
                    // The token's 150 px left margin under centre alignment shifts it right of the
                    // portrait, and its 18 px bottom margin lifts it off the base; its shadow
                    // colour matches payBlue's hue.
                    cell.Children.Add(tok);
                }
            }
            else if (i == 1)
            {
                // The cover fills the full 340 by 210 area, the whole cell, with no null check at
                // this call.
                cell.Children.Add(OnbImage(SnowmanKit.Cover(), 340, 210));
            }
            else if (i == 2)
            {
                // the packaged plow plate
                BitmapSource choose = CatalogArt("winter.plow.classic", false);
                // When CatalogArt returns null the plate is skipped and only the snow bed shows;
                // the 4 px bottom margin seats the plate on the bed.
                if (choose != null)
                {
                    Image plate = OnbImage(choose, 320, 180);
                    plate.VerticalAlignment = VerticalAlignment.Bottom;
                    plate.Margin = new Thickness(0, 0, 0, 4);
                    cell.Children.Add(plate);
                }
            }
            else if (i == 3)
            {
                // matte-window proxy drawn from plain shapes
                Grid drift = new Grid { Width = 320, Height = 210, HorizontalAlignment = HorizontalAlignment.Center };
                // RotateTransform(-5, 118, 98) pivots about (118, 98), the middle of the bottom
                // edge of this 236 by 98 card, so the card tilts 5 degrees counter-clockwise while
                // its base stays put.
                Border matte = new Border
                {
                    Width = 236, Height = 98, CornerRadius = new CornerRadius(14),
                    Background = Brushes.White, BorderBrush = onbLine, BorderThickness = new Thickness(1),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, 0, 6),
                    RenderTransform = new RotateTransform(-5, 118, 98),
                    Effect = new DropShadowEffect { BlurRadius = 22, ShadowDepth = 8, Direction = 270, Opacity = 0.22, Color = Color.FromRgb(20, 40, 70) }
                };
                Grid matteInner = new Grid();
                // The first row is a 26 px title strip and the second takes the rest; the strip's
                // 13 px top corners sit just inside the card's 14 px corners and its 1 px border.
                matteInner.RowDefinitions.Add(new RowDefinition { Height = new GridLength(26) });
                matteInner.RowDefinitions.Add(new RowDefinition());
                Border titlebar = new Border
                {
                    Background = onbGhostHover,
                    CornerRadius = new CornerRadius(13, 13, 0, 0),
                    Child = new TextBlock { Text = "–   □   ×", FontSize = 12, Foreground = onbMuted,
                        HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 12, 0) }
                };
                matteInner.Children.Add(titlebar);
                StackPanel skeleton = new StackPanel { Margin = new Thickness(16, 12, 16, 0) };
                Grid.SetRow(skeleton, 1);
                // Three 8 px placeholder bars, 150, 110 and 130 px wide, stack left-aligned with 9
                // px gaps to suggest text lines.
                foreach (double w in new double[] { 150, 110, 130 })
                    skeleton.Children.Add(new Border { Width = w, Height = 8, CornerRadius = new CornerRadius(4), Background = onbDot,
                        HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 9) });
                matteInner.Children.Add(skeleton);
                matte.Child = matteInner;
                drift.Children.Add(matte);
                // peek: the first frame of the motion strip
                BitmapSource yeti = OnbArt("yeti-motion.png");
                if (yeti != null)
                {
                    // Cropping the top-left SupportShotWidth square takes the strip's first frame;
                    // Freeze makes the crop unmodifiable before it is handed to the Image.
                    CroppedBitmap yetiFrame = new CroppedBitmap(yeti, new Int32Rect(0, 0, SupportShotWidth, SupportShotWidth));
                    yetiFrame.Freeze();
                    Image peek = OnbImage(yetiFrame, 112, 112);
                    peek.HorizontalAlignment = HorizontalAlignment.Center;
                    peek.VerticalAlignment = VerticalAlignment.Bottom;
                    // The matte's top edge sits 104 px above the bottom (98 height plus 6 margin),
                    // so a 96 px bottom margin lets the peek overlap that edge by 8 px.
                    peek.Margin = new Thickness(130, 0, 0, 96);
                    drift.Children.Add(peek);
                }
                cell.Children.Add(drift);
            }
            else if (i == 4)
            {
                // a fanned cursor sampler (12px step, 5deg tilt)
                StackPanel fan = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                // These are cursor indices in display order; an index is skipped when it is past
                // the end of cursorIcons or its entry is null.
                int[] sample = { 0, 3, 4, 2 };
                int placed = 0;
                int total = 0;
                // The fan's centre depends on how many tiles will actually appear, so the drawable
                // entries are counted before any tile is placed.
                foreach (int s in sample) { if (s < cursorIcons.Length && cursorIcons[s] != null) total++; }
                foreach (int s in sample)
                {
                    if (placed == 5) break;
                    if (s >= cursorIcons.Length || cursorIcons[s] == null) continue;
                    // c is the centre slot. With all four drawable, c = 1.5, the tilts are -7.5,
                    // -2.5, 2.5 and 7.5 degrees, and the lifts are 18, 6, 6 and 18 px. With three
                    // drawable, c = 1, the tilts are -5, 0 and 5, and the lifts are 12, 0 and 12.
                    // A single tile stays flat.
                    double c = (total - 1) / 2.0;
                    double tilt = (placed - c) * 5;
                    // A positive Y offset moves the tile down, so the outer tiles sit lower and
                    // the row forms an arch.
                    double fanLift = Math.Abs(placed - c) * 12;
                    bool active = false;
                    Border tile = new Border
                    {
                        Width = active ? 86 : 74, Height = active ? 86 : 74, CornerRadius = new CornerRadius(20),
                        Background = Brushes.White, Margin = new Thickness(8, 0, 8, 0),
                        BorderBrush = active ? payBlue : onbLine, BorderThickness = new Thickness(active ? 2 : 1),
                        VerticalAlignment = VerticalAlignment.Center,
                        RenderTransformOrigin = new Point(0.5, 0.5),
                        RenderTransform = new TransformGroup { Children = { new RotateTransform(tilt), new TranslateTransform(0, fanLift) } },
                        Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 6, Direction = 270, Opacity = 0.20, Color = Color.FromRgb(20, 40, 70) },
                        Child = OnbImage(cursorIcons[s], active ? 52 : 44, active ? 52 : 44)
                    };
                    fan.Children.Add(tile);
                    placed++;
                }
                cell.Children.Add(fan);
            }
            else
            {
                // packaged premium plates, curated: a tilted collage, not a folder dump
                Grid mosaic = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                // These four arrays are parallel and indexed by idx: entry 0 is the left tile
                // tilted -9 degrees at x -120, entry 1 is the flat centre tile, and entry 2 is the
                // right tile at +9 degrees and x +120; both side tiles are lowered 14 px.
                string[] picks = { "japan_b.png", "alps_c.png", "ukraine_a.png" };
                double[] tilts = { -9, 0, 9 };
                double[] lefts = { -120, 0, 120 };
                double[] lifts = { 14, 0, 14 };
                for (int n = 0; n < 3; n++)
                {
                    // Trace: n = 0, 1, 2 maps to idx = 0, 2, 1, so the left and right tiles are
                    // added first and the centre tile is added last.
                    int idx = n == 2 ? 1 : n == 1 ? 2 : 0; // middle on top
                    // The rotation centre (85, 55) is the middle of the 170 by 110 tile, so each
                    // tile tilts about itself before the translation moves it into place.
                    // ClipToBounds with UniformToFill crops the art to the rounded tile.
                    Border tile = new Border
                    {
                        Width = 170, Height = 110, CornerRadius = new CornerRadius(14), ClipToBounds = true,
                        BorderBrush = Brushes.White, BorderThickness = new Thickness(3),
                        Background = new ImageBrush(OnbArt(picks[idx])) { Stretch = Stretch.UniformToFill },
                        RenderTransform = new TransformGroup { Children = { new RotateTransform(tilts[idx], 85, 55), new TranslateTransform(lefts[idx], lifts[idx]) } },
                        Effect = new DropShadowEffect { BlurRadius = 20, ShadowDepth = 8, Direction = 270, Opacity = 0.25, Color = Color.FromRgb(20, 40, 70) }
                    };
                    mosaic.Children.Add(tile);
                }
                cell.Children.Add(mosaic);
            }
            return cell;
        }

        /// <summary>
        /// Stacks the picture, the title and the body text for slide i, capped at 560 px wide; the
        /// text keys use i + 1, so slide 0 reads Onb1Title and Onb1Text through T.
        /// </summary>
        private FrameworkElement OnbSlide(int i)
        {
            StackPanel panel = new StackPanel { MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(OnbPicture(i));
            panel.Children.Add(new TextBlock {
                Text = T("Onb" + (i + 1) + "Title"),
                FontSize = 32, FontWeight = FontWeights.Bold, Foreground = onbInk,
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });
            panel.Children.Add(new TextBlock {
                Text = T("Onb" + (i + 1) + "Text"),
                FontSize = 18, LineHeight = 27, Foreground = onbMuted,
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap
            });
            return panel;
        }

        /// <summary>
        /// A primary button is filled with payBlue, has white text, a 150 px minimum width and a
        /// blue shadow; a secondary button is transparent with blue text and a 110 px minimum
        /// width. Each gets a HoverTemplate with 14 px corners and its own hover and pressed
        /// brushes.
        /// </summary>
        private Button OnbButton(string text, bool primary)
        {
            Button button = new Button
            {
                Content = text, Height = 46, MinWidth = primary ? 150 : 110, Padding = new Thickness(22, 0, 22, 0),
                FontSize = 15, FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand,
                Background = primary ? payBlue : Brushes.Transparent,
                Foreground = primary ? Brushes.White : payBlue,
                Template = primary ? HoverTemplate(14, payBlueHover, payBluePressed) : HoverTemplate(14, onbGhostHover, onbGhostPressed)
            };
            if (primary)
            {
                button.Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 4, Direction = 270,
                    Opacity = 0.25, Color = Color.FromRgb(47, 116, 224) };
            }
            return button;
        }

        private void ShowOnboarding()
        {
            // Returns early while a layer is already up, once onboarding has finished, after
            // disposal, or when the preferences record that the intro was seen.
            if (onboardLayer != null || onboardDone || disposed || prefs.OnboardingSeen) return;

            // The layer starts fully transparent and fades in at the end of this method; the top
            // margin of OnbBarHeight leaves the bar area above it uncovered.
            Grid root = new Grid { Margin = new Thickness(0, OnbBarHeight, 0, 0), Opacity = 0 };
            // The slide 0 sky colours fill a vertical 90 degree gradient, and the brush is kept in
            // onbSky for later retints.
            onbSky = new LinearGradientBrush(SkyAt(0, true), SkyAt(0, false), 90);
            root.Background = onbSky;
            root.RowDefinitions.Add(new RowDefinition()); // slide stage
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // navigation

            // one sky across stage and nav, with thin flakes
            Canvas sky = new Canvas { IsHitTestVisible = false };
            // The flake canvas spans both rows so the backdrop runs behind the navigation too; hit
            // testing is off so it never takes clicks.
            Grid.SetRowSpan(sky, 2);
            // Each plan holds an x fraction, a y fraction and a size for Flake; for example,
            // {0.88, 0.14, 16} on a 1000 by 600 canvas lands at left 880, top 84.
            foreach (double[] flakePlan in new[]
            {
                new[] { 0.08, 0.10, 22 }, new[] { 0.88, 0.14, 16 }, new[] { 0.18, 0.62, 12 },
                new[] { 0.80, 0.58, 14 }, new[] { 0.50, 0.06, 10 }
            })
            {
                Path flake = Flake(flakePlan[2], 0.9);
                flake.Stroke = new SolidColorBrush(Color.FromRgb(188, 211, 240));
                sky.Children.Add(flake);
                double[] f = flakePlan;
                // Positions are recomputed on every SizeChanged, so the flakes keep their relative
                // places when the window resizes.
                sky.SizeChanged += delegate
                {
                    Canvas.SetLeft(flake, sky.ActualWidth * f[0]);
                    Canvas.SetTop(flake, sky.ActualHeight * f[1]);
                };
            }
            root.Children.Add(sky);

            // RenderSlide adds each slide to this stage, which sits in row 0 by default.
            onboardStage = new Grid { Margin = new Thickness(32, 24, 32, 8) };
            root.Children.Add(onboardStage);

            Grid nav = new Grid { Margin = new Thickness(32, 8, 32, 28) };
            Grid.SetRow(nav, 1);
            onboardBack = OnbButton(T("OnbBack"), false);
            onboardBack.HorizontalAlignment = HorizontalAlignment.Left;
            onboardNext = OnbButton(T("OnbNext"), true);
            onboardNext.HorizontalAlignment = HorizontalAlignment.Right;
            onboardDots = new StackPanel { Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // Back, dots and Next share the single nav cell and are kept apart only by their left,
            // centre and right alignment.
            nav.Children.Add(onboardBack);
            nav.Children.Add(onboardDots);
            nav.Children.Add(onboardNext);
            root.Children.Add(nav);

            onboardBack.Click += delegate { GoSlide(onboardIndex - 1); };
            onboardNext.Click += delegate
            {
                // Index 6 is the last slide: below it Next advances, and on it pendingTrialStart
                // is set before FinishOnboarding runs.
                if (onboardIndex < 6) { GoSlide(onboardIndex + 1); }
                else
                {
                    ReportFunnelOnce("intro_try");
                    // start the trial once the intro closes
                    pendingTrialStart = true;
                    FinishOnboarding();
                }
            };
            // swallow clicks so the layer is not dismissed from the backdrop
            root.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { e.Handled = true; };

            // Setting onboardLayer marks the overlay as active for the guard above and for
            // OnboardKeys; the index resets to 0 to match the RenderSlide(0, 0) call below.
            onboardLayer = root;
            onboardIndex = 0;
            PanelLayers().Children.Add(root);
            // PreviewKeyDown tunnels from the panel down, so arrow keys reach this handler before
            // a focused child control can consume them.
            Panel.PreviewKeyDown += OnboardKeys;
            LightChrome(true);
            OnbBarTools(true);
            // Direction 0 shows the first slide in place without the slide-in, since the whole
            // layer is already fading in.
            RenderSlide(0, 0);
            root.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(260)));
        }

        /// <summary>
        /// Does nothing once onboardLayer is null. Arrow keys move through GoSlide, and Enter acts
        /// only on the last slide, repeating the Next button's finishing steps, so the two paths
        /// must be changed together.
        /// </summary>
        private void OnboardKeys(object sender, KeyEventArgs e)
        {
            if (onboardLayer == null) return;
            if (e.Key == Key.Right) { GoSlide(onboardIndex + 1); e.Handled = true; }
            else if (e.Key == Key.Left) { GoSlide(onboardIndex - 1); e.Handled = true; }
            else if (e.Key == Key.Return && onboardIndex == 6)
            { ReportFunnelOnce("intro_try"); pendingTrialStart = true; FinishOnboarding(); e.Handled = true; }
        }

        /// <summary>
        /// Builds slide index, slides it in and refreshes the navigation. A direction of 1 starts
        /// the slide 60 px right and eases it left into place, -1 starts at -60, and 0 shows it at
        /// once. The funnel key is 1-based, so index 2 reports "intro_3".
        /// </summary>
        private void RenderSlide(int index, int direction)
        {
            ReportFunnelOnce("intro_" + (index + 1));
            FrameworkElement content = OnbSlide(index);
            TranslateTransform offset = new TranslateTransform(direction * 60, 0);
            content.RenderTransform = offset;
            content.Opacity = direction == 0 ? 1 : 0;
            onboardStage.Children.Add(content);
            if (direction != 0)
            {
                CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                offset.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(320)) { EasingFunction = ease });
                content.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(320)) { EasingFunction = ease });
            }
            // Back is hidden on the first slide because there is no earlier slide to go to.
            onboardBack.Visibility = index == 0 ? Visibility.Hidden : Visibility.Visible;
            // The Next button reads OnbTryButton on the last slide, where clicking it finishes the
            // intro instead of advancing.
            onboardNext.Content = T(index == 6 ? "OnbTryButton" : "OnbNext");
            // progress dots, accent on the current step
            onboardDots.Children.Clear();
            // The dots are rebuilt on every render: the current step is a 22 px payBlue pill, and
            // the others are 8 px circles, since a 4 px radius on an 8 by 8 border makes a circle.
            for (int d = 0; d < OnboardSlides; d++)
            {
                onboardDots.Children.Add(new Border
                {
                    Width = d == index ? 22 : 8, Height = 8, CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(4, 0, 4, 0), Background = d == index ? payBlue : onbDotSoft
                });
            }
            // Retints the shared sky toward this slide's colour pair over 480 ms.
            SkyTo(SkyAt(index, true), SkyAt(index, false), 480);
        }
    }
}
