/*
 * Builds the login window's whole visual tree in code: borderless window settings, a set of
 * class-based styles, and a two-column layout. The left column holds a brand image. The right
 * column holds a header, a sign-in form and a warehouse picker that share one row, and a footer,
 * with a server-settings overlay spanning both columns. InitializeComponent runs everything in a
 * fixed order: it registers the connection converter resource, adds the styles, calls each Build
 * method, then registers under their names the controls those builders stored in fields. Most
 * state comes from bindings to the data context by property name, such as Username, LoginCommand,
 * Warehouses and IsServerSettingsOpen. The password box, eye toggle, close button, dev chip and
 * brand panel reach the class through event handlers instead. Brushes from resources come through
 * ResBrush, literal colours through Hex, and images through LoadAsset.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Shell
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Font family used for every glyph TextBlock in this window; the escaped single-character
        /// texts assigned to those TextBlocks are only drawn as intended with this font.
        /// </summary>
        private const string IconFont = "Segoe MDL2 Assets";
        /// <summary>
        /// Prefix of every avares URI built by LoadAsset. It ends with a slash so relative paths
        /// such as "Assets/logo.png" append directly. The host segment has to match the name of the
        /// assembly that embeds the assets, or the lookup fails.
        /// </summary>
        private const string AssetRoot = "avares://SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI/";

        /// <summary>
        /// These fields are assigned by the Build methods during InitializeComponent. They are
        /// non-nullable but initialised with null!, so they stay null until InitializeComponent has
        /// run, and touching them earlier throws NullReferenceException. The fields give the class
        /// direct references alongside the name registrations made at the end of
        /// InitializeComponent.
        /// </summary>
        private Grid BrandPanel = null!;
        private Grid LoginPanel = null!;
        private TextBox TxtUsername = null!;
        /// <summary>
        /// A TextBox with PasswordChar set rather than a separate password control. Unlike
        /// TxtUsername it has no binding, so its text leaves the box only through this field or the
        /// TextChanged handler wired in BuildLoginPanel.
        /// </summary>
        private TextBox PwdBox = null!;
        private TextBlock EyeIcon = null!;
        /// <summary>
        /// Shares row 1 of the right side with LoginPanel and starts hidden. Neither panel's
        /// visibility is bound, so switching between the two steps means setting IsVisible on these
        /// two fields.
        /// </summary>
        private Grid PickerPanel = null!;

        /// <summary>
        /// Sets up a borderless, fixed 820 by 540 window with a transparent backdrop, then builds
        /// the tree, and the order of steps matters. ConnectionDotConverter must be in Resources
        /// before BuildFooter reads it to build the Ellipse binding. The Build methods must finish
        /// before the Register calls, because they assign the fields being registered. The overlay
        /// comes after the two-column grid in the outer grid, so it draws above both columns. With
        /// 9* and 11* columns, the 818 pixels inside the 1-pixel border split into about 368 for
        /// the brand panel and 450 for the form.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            Title = "SELVODOR NEXFLOW — Weighbridge Desktop";
            Width = 820;
            Height = 540;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            SystemDecorations = SystemDecorations.None;
            CanResize = false;
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            Background = Brushes.Transparent;

            Resources["ConnectionDotConverter"] = ConnectionStateBrushConverter;

            AddStyles();

            var rightSide = new Border
            {
                [Grid.ColumnProperty] = 1,
                Background = Brushes.White,
                Child = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                    Children =
                    {
                        BuildHeader(),
                        BuildLoginPanel(),
                        BuildPickerPanel(),
                        BuildFooter()
                    }
                }
            };

            Content = new Border
            {
                BorderBrush = Hex("#D1D5DB"),
                BorderThickness = new Thickness(1),
                Child = new Grid
                {
                    Children =
                    {
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("9*,11*"),
                            Children = { BuildBrandPanel(), rightSide }
                        },
                        BuildServerSettingsOverlay()
                    }
                }
            };

            nameScope.Register("BrandPanel", BrandPanel);
            nameScope.Register("LoginPanel", LoginPanel);
            nameScope.Register("TxtUsername", TxtUsername);
            nameScope.Register("PwdBox", PwdBox);
            nameScope.Register("EyeIcon", EyeIcon);
            nameScope.Register("PickerPanel", PickerPanel);
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Adds every class-based style the builders rely on to this window's own Styles, so the
        /// styles apply only inside this window. Several styles reach into control templates by
        /// part name (PART_BorderElement, PART_ContentPresenter, Bd). They only take effect when
        /// the template holds an element of that type and name, which for Bd depends on the chrome
        /// templates assigned below. When several styles match with equal priority, the later one
        /// wins, which is why the state entries are added in the order they are.
        /// </summary>
        private void AddStyles()
        {
            // Resource brushes are resolved once here and shared by many setters. If a key is
            // absent or its value is not a brush, ResBrush returns null and those setters apply
            // null.
            var textPrimary = ResBrush("TextPrimary");
            var yellowPrimary = ResBrush("YellowPrimary");
            var transparent = Brushes.Transparent;

            // Shared selector prefix for items of the "warehouse" list: any ListBoxItem that is a
            // descendant of a ListBox with that class. Each warehouse style below extends it with
            // a pseudo-class, a template part or a descendant; for example,
            // WarehouseItem(x).Class(":selected") matches only the selected item.
            Selector? WarehouseItem(Selector? x) =>
                x.OfType<ListBox>().Class("warehouse").Descendant().OfType<ListBoxItem>();

            // The "field" TextBox loses its own background, border and padding so it blends into
            // the "fieldBorder" Border around it, which draws the visible frame. Its 36-pixel
            // height fits that 40-pixel frame: 40 minus 1.5 per side leaves 37, and with the
            // focused 2-pixel border it leaves exactly 36.
            Styles.Add(new Style(x => x.OfType<TextBox>().Class("field"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.FontSizeProperty, 12.5),
                    new Setter(Layoutable.HeightProperty, 36d),
                    new Setter(TemplatedControl.ForegroundProperty, textPrimary),
                    new Setter(TextBox.CaretBrushProperty, textPrimary),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0))
                }
            });
            // The focus and pointer-over entries repeat the zero thickness so that theme styles
            // for those states do not bring back a border on the TextBox itself.
            Styles.Add(new Style(x => x.OfType<TextBox>().Class("field").Class(":focus"))
            {
                Setters = { new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)) }
            });
            Styles.Add(new Style(x => x.OfType<TextBox>().Class("field").Class(":pointerover"))
            {
                Setters = { new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)) }
            });
            // Clears the thickness and background of the template Border named PART_BorderElement,
            // so nothing inside the TextBox template paints behind the text.
            Styles.Add(new Style(x => x.OfType<TextBox>().Class("field").Template().OfType<Border>().Name("PART_BorderElement"))
            {
                Setters =
                {
                    new Setter(Border.BorderThicknessProperty, new Thickness(0)),
                    new Setter(Border.BackgroundProperty, transparent)
                }
            });
            // Repeats that template override for each listed state. Since C# 5 each foreach
            // iteration has its own copy of state, so the three lambdas build selectors for
            // ":pointerover", ":focus" and ":error" respectively, not three copies of the last
            // one.
            foreach (var state in new[] { ":pointerover", ":focus", ":error" })
            {
                // Without these state-specific entries, a theme style that targets
                // PART_BorderElement under a pseudo-class could outrank the plain override above
                // while the box is hovered, focused or in error.
                Styles.Add(new Style(x => x.OfType<TextBox>().Class("field").Class(state).Template().OfType<Border>().Name("PART_BorderElement"))
                {
                    Setters =
                    {
                        new Setter(Border.BorderThicknessProperty, new Thickness(0)),
                        new Setter(Border.BackgroundProperty, transparent)
                    }
                });
            }

            // Frame for every input row (username, password, base URL): white, rounded, 1.5-pixel
            // border and a fixed 40-pixel height. The ":focus-within" style after it matches while
            // any descendant, such as the inner TextBox, holds focus, and switches to the
            // YellowPrimary brush at 2 pixels.
            Styles.Add(new Style(x => x.OfType<Border>().Class("fieldBorder"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Brushes.White),
                    new Setter(Border.BorderBrushProperty, Hex("#E5E7EB")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1.5)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(7)),
                    new Setter(Layoutable.HeightProperty, 40d)
                }
            });
            Styles.Add(new Style(x => x.OfType<Border>().Class("fieldBorder").Class(":focus-within"))
            {
                Setters =
                {
                    new Setter(Border.BorderBrushProperty, yellowPrimary),
                    new Setter(Border.BorderThicknessProperty, new Thickness(2))
                }
            });

            // Glyph placed in column 0 of each field row and drawn in IconFont. The margin leaves
            // 11 pixels to the frame edge and 8 pixels before the TextBox in column 1.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("fieldIcon"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontFamilyProperty, new FontFamily(IconFont)),
                    new Setter(TextBlock.FontSizeProperty, 14d),
                    new Setter(TextBlock.ForegroundProperty, Hex("#9CA3AF")),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(Layoutable.MarginProperty, new Thickness(11, 0, 8, 0))
                }
            });

            // Primary action button, used for Sign In, Continue and Save & Restart. It replaces
            // the control template with RoundedChromeTemplate, so the hover, pressed and disabled
            // styles that follow recolour a Border named "Bd" inside that template rather than the
            // button. If the template has no Border by that name, those state styles match
            // nothing.
            Styles.Add(new Style(x => x.OfType<Button>().Class("signin"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, yellowPrimary),
                    new Setter(TemplatedControl.ForegroundProperty, textPrimary),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(Layoutable.HeightProperty, 40d),
                    new Setter(TemplatedControl.FontSizeProperty, 13.5),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TemplatedControl.TemplateProperty, RoundedChromeTemplate)
                }
            });
            // The state styles are added in the order pointer-over, pressed, disabled. A button
            // that is pressed while under the pointer therefore shows the pressed fill, and a
            // disabled one shows the disabled fill.
            Styles.Add(new Style(x => x.OfType<Button>().Class("signin").Class(":pointerover").Template().OfType<Border>().Name("Bd"))
            {
                Setters = { new Setter(Border.BackgroundProperty, Hex("#E6B800")) }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("signin").Class(":pressed").Template().OfType<Border>().Name("Bd"))
            {
                Setters = { new Setter(Border.BackgroundProperty, Hex("#CCA300")) }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("signin").Class(":disabled").Template().OfType<Border>().Name("Bd"))
            {
                Setters = { new Setter(Border.BackgroundProperty, Hex("#D1D5DB")) }
            });
            // This one targets the Button rather than its template, so content that has no brush
            // of its own, like the Sign In labels, inherits the dimmer foreground while disabled.
            Styles.Add(new Style(x => x.OfType<Button>().Class("signin").Class(":disabled"))
            {
                Setters = { new Setter(TemplatedControl.ForegroundProperty, Hex("#9CA3AF")) }
            });

            // Secondary button for Back and Cancel, with OutlinedChromeTemplate as its template.
            // As with signin, its state styles act only on a Border named "Bd" in that template;
            // on pointer-over both the background and the border brush change.
            Styles.Add(new Style(x => x.OfType<Button>().Class("outlined"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.White),
                    new Setter(TemplatedControl.ForegroundProperty, textPrimary),
                    new Setter(TemplatedControl.BorderBrushProperty, Hex("#E5E7EB")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1.5)),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(Layoutable.HeightProperty, 36d),
                    new Setter(TemplatedControl.FontSizeProperty, 12.5),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TemplatedControl.TemplateProperty, OutlinedChromeTemplate)
                }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("outlined").Class(":pointerover").Template().OfType<Border>().Name("Bd"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Hex("#F9FAFB")),
                    new Setter(Border.BorderBrushProperty, Hex("#D1D5DB"))
                }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("outlined").Class(":pressed").Template().OfType<Border>().Name("Bd"))
            {
                Setters = { new Setter(Border.BackgroundProperty, Hex("#F3F4F6")) }
            });

            // Small square glyph button, used for the header close button. Width and Height are
            // style setters here, so a local value wins: the footer settings button sets 22 and
            // ends up 22 by 22, while the close button keeps 28 by 28.
            Styles.Add(new Style(x => x.OfType<Button>().Class("iconBtn"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, transparent),
                    new Setter(TemplatedControl.ForegroundProperty, Hex("#9CA3AF")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(Layoutable.WidthProperty, 28d),
                    new Setter(Layoutable.HeightProperty, 28d),
                    new Setter(TemplatedControl.FontSizeProperty, 13d),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TemplatedControl.TemplateProperty, CompactChromeTemplate)
                }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("iconBtn").Class(":pointerover").Template().OfType<Border>().Name("Bd"))
            {
                Setters = { new Setter(Border.BackgroundProperty, Hex("#F3F4F6")) }
            });
            // Hover also changes the Button's own Foreground, apart from the Bd background in the
            // template, so glyph content that inherits Foreground darkens along with it.
            Styles.Add(new Style(x => x.OfType<Button>().Class("iconBtn").Class(":pointerover"))
            {
                Setters = { new Setter(TemplatedControl.ForegroundProperty, Hex("#374151")) }
            });

            // Chip-style button for the credentials shortcut in the sign-in form. It uses
            // PaddedChromeTemplate, with a style padding of 10 horizontally and 4 vertically.
            Styles.Add(new Style(x => x.OfType<Button>().Class("devChip"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Hex("#F3F4F6")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 4)),
                    new Setter(TemplatedControl.TemplateProperty, PaddedChromeTemplate)
                }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("devChip").Class(":pointerover").Template().OfType<Border>().Name("Bd"))
            {
                Setters = { new Setter(Border.BackgroundProperty, Hex("#E5E7EB")) }
            });

            // Strips the ListBox frame and padding so that the cards carry the visuals. The item
            // styles below clear the selection and hover backgrounds on both the ListBoxItem and
            // its PART_ContentPresenter. Item state then shows only through the card border and
            // the "dot" ellipse from the item template.
            Styles.Add(new Style(x => x.OfType<ListBox>().Class("warehouse"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0))
                }
            });
            // Each item stretches its content to the full width and leaves a 5-pixel gap below its
            // card. The null-forgiving operator only quiets the nullable return type of
            // WarehouseItem.
            Styles.Add(new Style(x => WarehouseItem(x)!)
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 5)),
                    new Setter(TemplatedControl.BackgroundProperty, transparent),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)
                }
            });
            Styles.Add(new Style(x => WarehouseItem(x).Class(":selected"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, transparent) }
            });
            Styles.Add(new Style(x => WarehouseItem(x).Class(":pointerover"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, transparent) }
            });
            // Clears the presenter background for selected and hovered items; otherwise a theme
            // highlight could be painted behind the card.
            Styles.Add(new Style(x => WarehouseItem(x).Class(":selected").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, transparent) }
            });
            Styles.Add(new Style(x => WarehouseItem(x).Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, transparent) }
            });
            // The "dot" Ellipse in each card is hidden by default and shown only on the selected
            // item. Both this and the "card" styles depend on SiteCardTemplate producing an
            // Ellipse with class "dot" and a Border with class "card".
            Styles.Add(new Style(x => WarehouseItem(x).Descendant().OfType<Ellipse>().Class("dot"))
            {
                Setters = { new Setter(Visual.IsVisibleProperty, false) }
            });
            Styles.Add(new Style(x => WarehouseItem(x).Class(":selected").Descendant().OfType<Ellipse>().Class("dot"))
            {
                Setters = { new Setter(Visual.IsVisibleProperty, true) }
            });
            // The card border is 1.5 pixels by default, takes a darker brush on hover, and becomes
            // YellowPrimary at 2 pixels when selected. The selected style comes last, so a
            // selected card under the pointer keeps the selected look.
            Styles.Add(new Style(x => WarehouseItem(x).Descendant().OfType<Border>().Class("card"))
            {
                Setters =
                {
                    new Setter(Border.BorderBrushProperty, Hex("#E5E7EB")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1.5))
                }
            });
            Styles.Add(new Style(x => WarehouseItem(x).Class(":pointerover").Descendant().OfType<Border>().Class("card"))
            {
                Setters = { new Setter(Border.BorderBrushProperty, Hex("#D1D5DB")) }
            });
            Styles.Add(new Style(x => WarehouseItem(x).Class(":selected").Descendant().OfType<Border>().Class("card"))
            {
                Setters =
                {
                    new Setter(Border.BorderBrushProperty, yellowPrimary),
                    new Setter(Border.BorderThicknessProperty, new Thickness(2))
                }
            });
        }

        /// <summary>
        /// Builds the left column: a cover image, a caption docked at the bottom, and a press
        /// handler covering the whole panel.
        /// </summary>
        private Control BuildBrandPanel()
        {
            // ClipToBounds stops the UniformToFill image, which can be larger than the column once
            // scaled to cover it, from drawing outside the panel.
            BrandPanel = new Grid
            {
                Name = "BrandPanel",
                [Grid.ColumnProperty] = 0,
                ClipToBounds = true
            };
            // PointerPressed bubbles, so presses on the image, the caption or the transparent
            // filler all reach this handler and go to DragWindow.
            BrandPanel.PointerPressed += DragWindow;

            // UniformToFill scales the image to cover the panel while keeping its aspect ratio,
            // cropping the excess. LoadAsset runs here during construction, so an asset that
            // cannot be opened aborts the whole window build.
            BrandPanel.Children.Add(new Image
            {
                Source = LoadAsset("Assets/login-bg.png"),
                Stretch = Stretch.UniformToFill,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Bottom
            });

            // Hex("#AA111827") uses the #AARRGGBB form. Alpha 0xAA is 170 of 255, about 67 percent
            // opaque, so the image shows faintly through the caption. The second line's
            // "#CEFFFFFF" is white at 206 of 255, about 81 percent.
            var caption = new Border
            {
                [DockPanel.DockProperty] = Dock.Bottom,
                Background = Hex("#AA111827"),
                Padding = new Thickness(20, 14),
                Child = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Weighbridge Management System",
                            FontSize = 12,
                            FontWeight = FontWeight.SemiBold,
                            Foreground = ResBrush("YellowPrimary"),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            TextAlignment = TextAlignment.Center
                        },
                        new TextBlock
                        {
                            Text = "Fast, accurate weighing for inbound & outbound operations.",
                            FontSize = 10,
                            Foreground = Hex("#CEFFFFFF"),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            TextAlignment = TextAlignment.Center,
                            Margin = new Thickness(0, 4, 0, 0),
                            TextWrapping = TextWrapping.Wrap
                        }
                    }
                }
            };

            // The DockPanel puts the caption at the bottom and fills the rest with an empty Grid
            // as its last child. Its Transparent background, unlike a null one, makes the whole
            // area hit-testable, so presses there still raise PointerPressed and bubble up to
            // BrandPanel.
            BrandPanel.Children.Add(new DockPanel
            {
                ClipToBounds = true,
                Background = Brushes.Transparent,
                Children = { caption, new Grid() }
            });

            return BrandPanel;
        }

        /// <summary>
        /// Header for row 0 of the right side: a right-aligned group of glyph, "Secure Access"
        /// label and close button. The Thickness of 0,0,0,1 draws a separator only along the bottom
        /// edge.
        /// </summary>
        private Control BuildHeader()
        {
            // Takes its 28 by 28 size and transparent chrome from the iconBtn style. Its Click
            // goes to CloseWindow; with SystemDecorations set to None, the window has no system
            // close button of its own.
            var closeButton = new Button
            {
                Classes = { "iconBtn" },
                Content = "✕",
                [ToolTip.TipProperty] = "Close"
            };
            closeButton.Click += CloseWindow;

            return new Border
            {
                [Grid.RowProperty] = 0,
                BorderBrush = Hex("#F3F4F6"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(20, 10),
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "\uEA18",
                            FontFamily = new FontFamily(IconFont),
                            FontSize = 13,
                            Foreground = Hex("#9CA3AF"),
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(0, 0, 5, 0)
                        },
                        new TextBlock
                        {
                            Text = "Secure Access",
                            FontSize = 12,
                            Foreground = Hex("#9CA3AF"),
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(0, 0, 14, 0)
                        },
                        closeButton
                    }
                }
            };
        }

        /// <summary>
        /// Builds the sign-in step for row 1. Input reaches the data context in two different ways:
        /// the username through a two-way binding on Username, and the password only through
        /// PwdBox's TextChanged handler. The command, the busy flag and the error text come back
        /// through bindings.
        /// </summary>
        private Control BuildLoginPanel()
        {
            var textPrimary = ResBrush("TextPrimary");
            var textSecondary = ResBrush("TextSecondary");
            // RedDanger colours the required-field asterisks and the error box. Like the other
            // resource brushes, it is null if the key is not found.
            var redDanger = ResBrush("RedDanger");

            // Starts with IsVisible set to false; once shown, a click on it calls FillDummy.
            var devChip = new Button
            {
                Classes = { "devChip" },
                IsVisible = false,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14),
                Content = new TextBlock
                {
                    FontSize = 11,
                    Foreground = textSecondary,
                    Text = "🔑  Fill dev credentials"
                }
            };
            devChip.Click += FillDummy;

            // The two-way binding keeps the box and the Username property in step in both
            // directions. The 12-pixel right margin keeps the text off the frame edge, because
            // column 1 is the last column in this row.
            TxtUsername = new TextBox
            {
                Name = "TxtUsername",
                [Grid.ColumnProperty] = 1,
                Classes = { "field" },
                Watermark = "Username",
                [!TextBox.TextProperty] = new Binding("Username") { Mode = BindingMode.TwoWay },
                Margin = new Thickness(0, 0, 12, 0)
            };

            // Each typed character is drawn as MaskChar. There is no right margin, because the eye
            // button sits right next to it in column 2.
            PwdBox = new TextBox
            {
                Name = "PwdBox",
                [Grid.ColumnProperty] = 1,
                Classes = { "field" },
                PasswordChar = MaskChar,
                Watermark = "Password",
                Margin = new Thickness(0)
            };
            // PwdBox has no binding, so this handler is the point where typed password text can be
            // passed on.
            PwdBox.TextChanged += PwdBox_TextChanged;

            // Starts with the EyeShow glyph and becomes the eye button's content; keeping it in a
            // field gives the class a direct reference to change its Text.
            EyeIcon = new TextBlock
            {
                Name = "EyeIcon",
                Text = EyeShow,
                FontFamily = new FontFamily(IconFont),
                FontSize = 18,
                Foreground = Hex("#9CA3AF"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // A 36 by 36 toggle with a plain transparent background and no class style; clicking
            // it runs TogglePassword.
            var eyeButton = new Button
            {
                [Grid.ColumnProperty] = 2,
                Width = 36,
                Height = 36,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand),
                [ToolTip.TipProperty] = "Show / hide password",
                Content = EyeIcon
            };
            eyeButton.Click += TogglePassword;

            // IsDefault makes Enter anywhere in the window invoke LoginCommand. Exactly one of the
            // two labels is visible at a time, driven by IsLoggingIn, and the arrow hides together with
            // "Sign In".
            var signInButton = new Button
            {
                Classes = { "signin" },
                Margin = new Thickness(0, 12, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                [!Button.CommandProperty] = new Binding("LoginCommand"),
                IsDefault = true,
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            // The leading "!" in a binding path such as "!IsLoggingIn" negates the
                            // bound boolean, so no converter is needed for the inverse visibility.
                            VerticalAlignment = VerticalAlignment.Center,
                            Text = "Sign In",
                            [!Visual.IsVisibleProperty] = new Binding("!IsLoggingIn")
                        },
                        new TextBlock
                        {
                            VerticalAlignment = VerticalAlignment.Center,
                            Text = "Signing in...",
                            [!Visual.IsVisibleProperty] = new Binding("IsLoggingIn")
                        },
                        new TextBlock
                        {
                            Text = "  →",
                            FontSize = 15,
                            VerticalAlignment = VerticalAlignment.Center,
                            [!Visual.IsVisibleProperty] = new Binding("!IsLoggingIn")
                        }
                    }
                }
            };

            // Margins of 36 on the left and right and 20 on top. Its single StackPanel stacks the
            // logo, headings, dev chip, the two labelled fields, the error box and the sign-in
            // button in that order.
            LoginPanel = new Grid
            {
                Name = "LoginPanel",
                [Grid.RowProperty] = 1,
                Margin = new Thickness(36, 20, 36, 0),
                Children =
                {
                    new StackPanel
                    {
                        Children =
                        {
                            new Image
                            {
                                // Fixed at 40 by 40 whatever the bitmap's own size, and loaded
                                // while the window is being built.
                                Source = LoadAsset("Assets/logo.png"),
                                Width = 40,
                                Height = 40,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                Margin = new Thickness(0, 0, 0, 12)
                            },
                            new TextBlock
                            {
                                Text = "Welcome Back",
                                FontSize = 22,
                                FontWeight = FontWeight.Bold,
                                Foreground = textPrimary,
                                HorizontalAlignment = HorizontalAlignment.Center
                            },
                            new TextBlock
                            {
                                Text = "Sign in to continue to your logistics dashboard.",
                                FontSize = 12,
                                Foreground = textSecondary,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                TextAlignment = TextAlignment.Center,
                                Margin = new Thickness(0, 4, 0, 10)
                            },
                            devChip,
                            new TextBlock
                            {
                                FontSize = 11.5,
                                FontWeight = FontWeight.SemiBold,
                                Foreground = textPrimary,
                                Margin = new Thickness(0, 0, 0, 5),
                                Inlines = new InlineCollection
                                {
                                    new Run("Username"),
                                    new Run(" *") { Foreground = redDanger }
                                }
                            },
                            new Border
                            {
                                Classes = { "fieldBorder" },
                                Child = new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // Column 0 (Auto) sizes to the glyph, and TxtUsername
                                            // in the star column takes the remaining width of the
                                            // frame.
                                            [Grid.ColumnProperty] = 0,
                                            Classes = { "fieldIcon" },
                                            Text = "\uE77B"
                                        },
                                        TxtUsername
                                    }
                                }
                            },
                            new TextBlock
                            {
                                FontSize = 11.5,
                                FontWeight = FontWeight.SemiBold,
                                Foreground = textPrimary,
                                Margin = new Thickness(0, 10, 0, 5),
                                Inlines = new InlineCollection
                                {
                                    new Run("Password"),
                                    new Run(" *") { Foreground = redDanger }
                                }
                            },
                            new Border
                            {
                                Classes = { "fieldBorder" },
                                Child = new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // Three columns, Auto, * and Auto: glyph, then PwdBox
                                            // filling the middle, then the 36-pixel eye button at
                                            // the right edge.
                                            [Grid.ColumnProperty] = 0,
                                            Classes = { "fieldIcon" },
                                            Text = "\uE72E"
                                        },
                                        PwdBox,
                                        eyeButton
                                    }
                                }
                            },
                            new Border
                            {
                                Background = Hex("#FEF2F2"),
                                BorderBrush = Hex("#FECACA"),
                                BorderThickness = new Thickness(1),
                                CornerRadius = new CornerRadius(7),
                                Padding = new Thickness(10, 7),
                                Margin = new Thickness(0, 10, 0, 0),
                                [!Visual.IsVisibleProperty] = new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty },
                                Child = new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // The surrounding Border shows only when ErrorMessage
                                            // is neither null nor empty, through
                                            // StringConverters.IsNotNullOrEmpty, so an empty
                                            // string hides it just as null does. Top alignment
                                            // keeps the warning sign level with the first line
                                            // when the message wraps.
                                            [Grid.ColumnProperty] = 0,
                                            Text = "⚠",
                                            FontSize = 12,
                                            Foreground = redDanger,
                                            VerticalAlignment = VerticalAlignment.Top,
                                            Margin = new Thickness(0, 0, 7, 0)
                                        },
                                        new TextBlock
                                        {
                                            [Grid.ColumnProperty] = 1,
                                            [!TextBlock.TextProperty] = new Binding("ErrorMessage"),
                                            Foreground = redDanger,
                                            FontSize = 11.5,
                                            TextWrapping = TextWrapping.Wrap
                                        }
                                    }
                                }
                            },
                            signInButton
                        }
                    }
                }
            };

            return LoginPanel;
        }

        /// <summary>
        /// Builds the warehouse step, which shares row 1 with LoginPanel. Its middle row is one
        /// cell in which a loading message, an error box and the list overlap. The loading text
        /// shows while IsLoadingWarehouses is true, the list while it is false, and the error box
        /// whenever WarehouseErrorMessage is non-empty, whatever the loading flag.
        /// </summary>
        private Control BuildPickerPanel()
        {
            var textPrimary = ResBrush("TextPrimary");
            var textSecondary = ResBrush("TextSecondary");
            var redDanger = ResBrush("RedDanger");

            // Binds ItemsSource to Warehouses and SelectedItem to SelectedWarehouse; Avalonia
            // binds SelectedItem two-way by default, so clicking a card updates SelectedWarehouse.
            // Disabling horizontal scrolling limits items to the list's width, so the stretched
            // cards fit it instead of growing sideways. SiteCardTemplate renders each item.
            var warehouseList = new ListBox
            {
                Classes = { "warehouse" },
                [!ItemsControl.ItemsSourceProperty] = new Binding("Warehouses"),
                [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedWarehouse"),
                [!Visual.IsVisibleProperty] = new Binding("!IsLoadingWarehouses"),
                [ScrollViewer.HorizontalScrollBarVisibilityProperty] = ScrollBarVisibility.Disabled,
                ItemTemplate = SiteCardTemplate
            };

            // Hidden at start. Rows Auto, * and Auto give the heading and the button bar their
            // natural height and hand all the remaining height to the list area.
            PickerPanel = new Grid
            {
                Name = "PickerPanel",
                [Grid.RowProperty] = 1,
                Margin = new Thickness(36, 20, 36, 0),
                IsVisible = false,
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        [Grid.RowProperty] = 0,
                        Margin = new Thickness(0, 0, 0, 12),
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "Select Warehouse",
                                FontSize = 22,
                                FontWeight = FontWeight.Bold,
                                Foreground = textPrimary
                            },
                            new TextBlock
                            {
                                Text = "Choose the warehouse where you are operating.",
                                FontSize = 12,
                                Foreground = textSecondary,
                                Margin = new Thickness(0, 4, 0, 0)
                            }
                        }
                    },
                    new Grid
                    {
                        [Grid.RowProperty] = 1,
                        Children =
                        {
                            new TextBlock
                            {
                                // Shown while IsLoadingWarehouses is true; the list binds the
                                // negation of the same flag, so only one of the two shows at a
                                // time.
                                Text = "Loading warehouses...",
                                FontSize = 13,
                                Foreground = textSecondary,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center,
                                [!Visual.IsVisibleProperty] = new Binding("IsLoadingWarehouses")
                            },
                            new Border
                            {
                                Background = Hex("#FEF2F2"),
                                BorderBrush = Hex("#FECACA"),
                                BorderThickness = new Thickness(1),
                                CornerRadius = new CornerRadius(8),
                                Padding = new Thickness(12, 9),
                                VerticalAlignment = VerticalAlignment.Center,
                                [!Visual.IsVisibleProperty] = new Binding("WarehouseErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty },
                                Child = new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // Same warning layout as the sign-in error box; top
                                            // alignment keeps the sign on the first line of a
                                            // wrapped message.
                                            [Grid.ColumnProperty] = 0,
                                            Text = "⚠",
                                            FontSize = 13,
                                            Foreground = redDanger,
                                            VerticalAlignment = VerticalAlignment.Top,
                                            Margin = new Thickness(0, 0, 8, 0)
                                        },
                                        new TextBlock
                                        {
                                            [Grid.ColumnProperty] = 1,
                                            [!TextBlock.TextProperty] = new Binding("WarehouseErrorMessage"),
                                            Foreground = redDanger,
                                            FontSize = 12.5,
                                            TextWrapping = TextWrapping.Wrap
                                        }
                                    }
                                }
                            },
                            warehouseList
                        }
                    },
                    new Grid
                    {
                        [Grid.RowProperty] = 2,
                        Margin = new Thickness(0, 10, 0, 0),
                        ColumnDefinitions = new ColumnDefinitions("*,12,*"),
                        Children =
                        {
                            new Button
                            {
                                // Columns *, 12 and * split the bar evenly with a 12-pixel gap. On
                                // the roughly 450-pixel right column, less 72 pixels of panel
                                // margin, each button gets about (378 − 12) / 2 = 183 pixels.
                                [Grid.ColumnProperty] = 0,
                                Content = "Back",
                                Classes = { "outlined" },
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                [!Button.CommandProperty] = new Binding("BackToLoginCommand")
                            },
                            new Button
                            {
                                [Grid.ColumnProperty] = 2,
                                Classes = { "signin" },
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                [!Button.CommandProperty] = new Binding("ConfirmWarehouseCommand"),
                                Content = new TextBlock
                                {
                                    Text = "Continue  →",
                                    FontSize = 14,
                                    VerticalAlignment = VerticalAlignment.Center
                                }
                            }
                        }
                    }
                }
            };

            return PickerPanel;
        }

        /// <summary>
        /// Footer for row 2: a single-cell Grid holding two StackPanels, one aligned left with the
        /// glyph and brand label and one aligned right with the version, settings button,
        /// connection dot and status text. The two share the row without needing columns.
        /// </summary>
        private Control BuildFooter()
        {
            var textPrimary = ResBrush("TextPrimary");

            // The Thickness of 0,1,0,0 draws a separator only along the top edge, mirroring the
            // header's bottom edge.
            return new Border
            {
                [Grid.RowProperty] = 2,
                BorderBrush = Hex("#F3F4F6"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(16, 9),
                Child = new Grid
                {
                    Children =
                    {
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Left,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                new TextBlock
                                {
                                    Text = "\uEA18",
                                    FontFamily = new FontFamily(IconFont),
                                    FontSize = 15,
                                    Foreground = ResBrush("YellowPrimary"),
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Margin = new Thickness(0, 0, 8, 0)
                                },
                                new TextBlock
                                {
                                    Text = "SELVODOR Logistics",
                                    FontSize = 10.5,
                                    FontWeight = FontWeight.SemiBold,
                                    Foreground = textPrimary,
                                    VerticalAlignment = VerticalAlignment.Center
                                }
                            }
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                new TextBlock
                                {
                                    // Shows AppVersion. The settings button runs
                                    // OpenServerSettingsCommand, and its local 22 by 22 size
                                    // overrides the iconBtn style. The dot's Fill comes from
                                    // ConnectionState through the converter read out of Resources
                                    // at build time; the binding keeps that instance, so later
                                    // replacing the resource entry does not change this dot.
                                    [!TextBlock.TextProperty] = new Binding("AppVersion"),
                                    FontSize = 10.5,
                                    Foreground = ResBrush("TextSecondary"),
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Margin = new Thickness(0, 0, 10, 0),
                                    [ToolTip.TipProperty] = "Installed build"
                                },
                                new Button
                                {
                                    [!Button.CommandProperty] = new Binding("OpenServerSettingsCommand"),
                                    Classes = { "iconBtn" },
                                    Width = 22,
                                    Height = 22,
                                    FontSize = 12,
                                    Margin = new Thickness(0, 0, 8, 0),
                                    [ToolTip.TipProperty] = "Server connection settings",
                                    Content = new TextBlock
                                    {
                                        Text = "\uE713",
                                        FontFamily = new FontFamily(IconFont)
                                    }
                                },
                                new Ellipse
                                {
                                    Width = 6,
                                    Height = 6,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Margin = new Thickness(0, 0, 5, 0),
                                    [!Shape.FillProperty] = new Binding("ConnectionState")
                                    {
                                        Converter = Resources["ConnectionDotConverter"] as IValueConverter
                                    }
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("ConnectionStatusText"),
                                    FontSize = 11,
                                    Foreground = textPrimary,
                                    VerticalAlignment = VerticalAlignment.Center
                                }
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Overlay stacked over the whole window content and visible only while
        /// IsServerSettingsOpen is true. Its painted background is 0x99 alpha, 153 of 255 or about
        /// 60 percent opaque. That background makes it hit-testable across both columns, so pointer
        /// clicks land on the overlay instead of the controls beneath.
        /// </summary>
        private Control BuildServerSettingsOverlay()
        {
            var textPrimary = ResBrush("TextPrimary");

            return new Grid
            {
                Background = Hex("#99111827"),
                [!Visual.IsVisibleProperty] = new Binding("IsServerSettingsOpen"),
                Children =
                {
                    new Border
                    {
                        // A white card, 390 pixels wide, centred on the dimmed backdrop, holding
                        // the title, hint, base URL field, error line and the two buttons.
                        Background = Brushes.White,
                        CornerRadius = new CornerRadius(10),
                        Width = 390,
                        Padding = new Thickness(24),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new StackPanel
                        {
                            Children =
                            {
                                new TextBlock
                                {
                                    // Below the title, the URL box is bound two-way to
                                    // ServerUrlDraft, so edits go only to that property. The red
                                    // line under it shows only when ServerSettingsError is
                                    // non-empty.
                                    Text = "Server Connection",
                                    FontSize = 16,
                                    FontWeight = FontWeight.Bold,
                                    Foreground = textPrimary
                                },
                                new TextBlock
                                {
                                    Text = "Set the backend server address. The app restarts to apply.",
                                    FontSize = 12,
                                    Foreground = ResBrush("TextSecondary"),
                                    TextWrapping = TextWrapping.Wrap,
                                    Margin = new Thickness(0, 4, 0, 16)
                                },
                                new TextBlock
                                {
                                    Text = "BASE URL",
                                    FontSize = 11.5,
                                    FontWeight = FontWeight.SemiBold,
                                    Foreground = textPrimary,
                                    Margin = new Thickness(0, 0, 0, 5)
                                },
                                new Border
                                {
                                    Classes = { "fieldBorder" },
                                    Child = new Grid
                                    {
                                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                [Grid.ColumnProperty] = 0,
                                                Classes = { "fieldIcon" },
                                                Text = "\uE774"
                                            },
                                            new TextBox
                                            {
                                                [Grid.ColumnProperty] = 1,
                                                Classes = { "field" },
                                                Margin = new Thickness(0, 0, 12, 0),
                                                Watermark = "http://10.0.0.5:8080",
                                                [!TextBox.TextProperty] = new Binding("ServerUrlDraft") { Mode = BindingMode.TwoWay }
                                            }
                                        }
                                    }
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("ServerSettingsError"),
                                    Foreground = ResBrush("RedDanger"),
                                    FontSize = 11.5,
                                    TextWrapping = TextWrapping.Wrap,
                                    Margin = new Thickness(0, 8, 0, 0),
                                    [!Visual.IsVisibleProperty] = new Binding("ServerSettingsError") { Converter = StringConverters.IsNotNullOrEmpty }
                                },
                                new Grid
                                {
                                    Margin = new Thickness(0, 18, 0, 0),
                                    Children =
                                    {
                                        new Button
                                        {
                                            // Cancel and Save share one grid cell, pinned to its
                                            // left and right edges. Cancel is 90 wide and Save at
                                            // least 140, so they stay apart in the 342-pixel
                                            // content width (390 minus 24 padding per side).
                                            Content = "Cancel",
                                            HorizontalAlignment = HorizontalAlignment.Left,
                                            Classes = { "outlined" },
                                            Width = 90,
                                            [!Button.CommandProperty] = new Binding("CancelServerSettingsCommand")
                                        },
                                        new Button
                                        {
                                            HorizontalAlignment = HorizontalAlignment.Right,
                                            MinWidth = 140,
                                            Classes = { "signin" },
                                            [!Button.CommandProperty] = new Binding("SaveServerSettingsCommand"),
                                            Content = new TextBlock { Text = "Save & Restart" }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Parses a colour string into a new immutable brush on every call. It accepts #RRGGBB and
        /// #AARRGGBB; for example, "#99111827" gives alpha 153. Color.Parse throws on a malformed
        /// string, which would abort whichever style or builder called it.
        /// </summary>
        private static IBrush Hex(string color) => new ImmutableSolidColorBrush(Color.Parse(color));

        /// <summary>
        /// Looks the key up through this window's resource chain. It returns null instead of
        /// throwing when the key is not found or the value is not an IBrush.
        /// </summary>
        private IBrush? ResBrush(string key) => this.FindResource(key) as IBrush;

        /// <summary>
        /// Joins AssetRoot and the relative path into an avares URI, opens the embedded stream and
        /// decodes it into a Bitmap. AssetLoader.Open throws when no embedded asset exists at that
        /// URI.
        /// </summary>
        private static Bitmap LoadAsset(string path) => new Bitmap(AssetLoader.Open(new Uri(AssetRoot + path)));
    }
}
