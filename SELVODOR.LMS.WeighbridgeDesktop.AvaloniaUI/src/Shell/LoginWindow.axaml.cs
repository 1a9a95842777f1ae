using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Styling;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Shell;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Shell;

public partial class LoginWindow : Window
{
   private const char MaskChar = '●';

   private static readonly string EyeShow = char.ConvertFromUtf32(0xE7B3);
   private static readonly string EyeHide = char.ConvertFromUtf32(0xED1A);
   private bool _passwordVisible;

   /// <summary>
   /// Set by the application layer to enable the warehouse‑picker
   /// transition. The picker lives in the same window — we fade the
   /// login panel out and fade the picker panel in.
   /// </summary>
   public WarehousePickerViewModel? PickerVm { get; set; }

   /// <summary>Outcome the shell host reads on close.</summary>
   public bool DialogResultOrFalse { get; private set; }

   public LoginWindow()
   {
      InitializeComponent();
      Opened += (_, _) => TxtUsername.Focus();
      // Disposes the view model only if it implements IDisposable.
      Closed += (_, _) => (DataContext as IDisposable)?.Dispose();

      // Pin the password box's masked-character once; the TextBlock glyph
      // in the eye button matches it (we flip both at once below).
      PwdBox.PasswordChar = MaskChar;
      EyeIcon.Text = EyeShow;
   }

   private void PwdBox_TextChanged(object? sender, TextChangedEventArgs e)
   {
      // A null Text is passed to the view model as an empty password.
      if (DataContext is LoginViewModel vm)
         vm.Password = PwdBox.Text ?? string.Empty;
   }

   private void TogglePassword(object? sender, RoutedEventArgs e)
   {
      _passwordVisible = !_passwordVisible;
      // A PasswordChar of '\0' shows the plain text, and the eye glyph flips in the same step so
      // the icon always matches the current state.
      PwdBox.PasswordChar   = _passwordVisible ? '\0'                  : MaskChar;
      EyeIcon.Text          = _passwordVisible ? EyeHide                : EyeShow;
      PwdBox.Focus();
      // Puts the caret back at the end of the text once focus returns to the password box.
      PwdBox.CaretIndex = PwdBox.Text?.Length ?? 0;
   }

   private void FillDummy(object? sender, RoutedEventArgs e)
   {
      TxtUsername.Text       = "operator";
      PwdBox.Text             = "password123";
      _passwordVisible        = false;
      PwdBox.PasswordChar   = MaskChar;
      EyeIcon.Text          = EyeShow;
   }

   // Drag handler triggered by the custom titlebar.
   private void DragWindow(object? sender, PointerPressedEventArgs e)
   {
      if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
         BeginMoveDrag(e);
   }

   private void CloseWindow(object? sender, RoutedEventArgs e)
   {
      CloseWith(false);
   }

   public void CloseWith(bool result)
   {
      // The host reads this flag once the window has closed; closing from the title bar leaves it
      // false.
      DialogResultOrFalse = result;
      Close();
   }

   /// <summary>
   /// Fade the login credentials panel out, fade the picker panel in,
   /// and kick off an async load of the picker's choices.
   /// </summary>
   public async void TransitionToPicker()
   {
      // An async void method has no caller to receive a fault, so any failure during the swap
      // closes the window with a false result.
      try
      {
         if (PickerVm is null) return;
         // Fade out the login panel (~150 ms).
         await FadeOut(LoginPanel);
         LoginPanel.IsVisible = false;
         PickerPanel.DataContext = PickerVm;
         // Opacity is set to 0 before the panel becomes visible, so the picker does not flash at
         // full opacity ahead of the fade-in.
         PickerPanel.Opacity     = 0;
         PickerPanel.IsVisible   = true;
         // Deliberately not awaited, so the picker's choices load while the panel fades in rather
         // than delaying the fade.
         _ = PickerVm.LoadAsync();
         await FadeIn(PickerPanel);
      }
      catch (Exception)
      {
         CloseWith(false);
      }
   }

   public void SwitchBackToLogin() => TransitionFromPickerAsync();

   /// <summary>
   /// Simple 150 ms linear opacity fade via the Avalonia Animation
   /// engine — no XAML key‑frame ceremony needed.
   /// </summary>
   private static async Task FadeOut(Visual el)
      => await RunFade(el, from: 1, to: 0, ms: 150);

   private static async Task FadeIn(Visual el)
      => await RunFade(el, from: 0, to: 1, ms: 220);

   private static async Task RunFade(Visual el, double from, double to, int ms)
   {
      var anim = new Animation
      {
         Duration   = TimeSpan.FromMilliseconds(ms),
         Easing     = new LinearEasing(),
         FillMode   = FillMode.Forward,
         Children   =
         {
            new KeyFrame { Cue = new Cue(0), Setters = { new Setter(OpacityProperty, from) } },
            new KeyFrame { Cue = new Cue(1), Setters = { new Setter(OpacityProperty, to)   } },
         }
      };
      await anim.RunAsync(el);
      // Pins the final opacity after the animation ends, so the panel is left fully shown or
      // hidden whatever the fill mode leaves behind.
      el.Opacity = to;
   }
}
