using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Windows;

namespace Valrolor.UI;

public partial class MessagesBox
{
    #region Message DependencyProperty

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    [Category("Custom"), Description("Message à afficher dans la fenêtre popup")]
    [ExcludeFromCodeCoverage]
    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    public static readonly DependencyProperty MessageProperty
        = DependencyProperty.Register(nameof(Message), typeof(string), typeof(MessagesBox), new FrameworkPropertyMetadata("Mon Texte"));

    #endregion

    #region PopupIcons DependencyProperty

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    [Category("Custom"), Description("Icône à afficher dans la fenêtre popup")]
    [ExcludeFromCodeCoverage]
    public IconAlert PopupIcons
    {
        get => (IconAlert)GetValue(PopupIconsProperty);
        set => SetValue(PopupIconsProperty, value);
    }

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    public static readonly DependencyProperty PopupIconsProperty
        = DependencyProperty.Register(nameof(PopupIcons), typeof(IconAlert), typeof(MessagesBox), new FrameworkPropertyMetadata(IconAlert.Information,
            (DependencyObject sender, DependencyPropertyChangedEventArgs args) =>
                {
                    MessagesBox callingInstance = (MessagesBox)sender;
                    callingInstance.SetIcon((IconAlert)args.NewValue);
                }
        ));

    #endregion

    #region PopupMode DependencyProperty

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    [Category("Custom"), Description("Mode popup, si true la fenêtre popup sera affichée sans bouton, puis s&apos;estompera.")]
    [ExcludeFromCodeCoverage]
    public bool PopupMode
    {
        get => (bool)GetValue(PopupModeProperty);
        set => SetValue(PopupModeProperty, value);
    }

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    public static readonly DependencyProperty PopupModeProperty
        = DependencyProperty.Register(nameof(PopupMode), typeof(bool), typeof(MessagesBox), new FrameworkPropertyMetadata(false,
            (DependencyObject sender, DependencyPropertyChangedEventArgs args) =>
                {
                    MessagesBox callingInstance = (MessagesBox)sender;
                    callingInstance.OnPopupModeChange((bool)args.NewValue);
                }
        ));

    #endregion

    #region TimeDisplay DependencyProperty

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    [Category("Custom"), Description("Durée d&apos;affichage de la fenêtre popup, si PopupMode est true.")]
    [ExcludeFromCodeCoverage]
    public TimeSpan TimeDisplay
    {
        get => (TimeSpan)GetValue(TimeDisplayProperty);
        set => SetValue(TimeDisplayProperty, value);
    }

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    public static readonly DependencyProperty TimeDisplayProperty
        = DependencyProperty.Register(nameof(TimeDisplay), typeof(TimeSpan), typeof(MessagesBox), new FrameworkPropertyMetadata(new TimeSpan(),
            (DependencyObject sender, DependencyPropertyChangedEventArgs args) =>
                {
                    MessagesBox callingInstance = (MessagesBox)sender;
                    callingInstance.OnTimeDisplayChanged((TimeSpan)args.NewValue);
                }
        ));

    #endregion

    #region StyleButtons DependencyProperty

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    [Category("Custom"), Description("Style des boutons à afficher dans la fenêtre popup")]
    [ExcludeFromCodeCoverage]
    public StyleButton StyleButtons
    {
        get => (StyleButton)GetValue(StyleButtonsProperty);
        set => SetValue(StyleButtonsProperty, value);
    }

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    public static readonly DependencyProperty StyleButtonsProperty
        = DependencyProperty.Register(nameof(StyleButtons), typeof(StyleButton), typeof(MessagesBox), new FrameworkPropertyMetadata(StyleButton.OK,
            (DependencyObject sender, DependencyPropertyChangedEventArgs args) =>
                {
                    MessagesBox callingInstance = (MessagesBox)sender;
                    callingInstance.SetButton((StyleButton)args.NewValue);
                }
        ));

    #endregion

    #region CornerRadiusBorder DependencyProperty

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    [Category("Custom"), Description("Arrondi des coins de la fenêtre popup")]
    [ExcludeFromCodeCoverage]
    public CornerRadius CornerRadiusBorder
    {
        get => (CornerRadius)GetValue(CornerRadiusBorderProperty);
        set => SetValue(CornerRadiusBorderProperty, value);
    }

    [GeneratedCode("DependencyPropertyGenerator", "1.0.0.0")]
    public static readonly DependencyProperty CornerRadiusBorderProperty
        = DependencyProperty.Register(nameof(CornerRadiusBorder), typeof(CornerRadius), typeof(MessagesBox), new FrameworkPropertyMetadata(new CornerRadius(),
            (DependencyObject sender, DependencyPropertyChangedEventArgs args) =>
                {
                    MessagesBox callingInstance = (MessagesBox)sender;
                    callingInstance.OnCornerRadiusBorderChanged((CornerRadius)args.NewValue);
                }
        ));

    #endregion
}
