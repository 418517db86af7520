/*
 * Hosts a loading overlay whose text comes from the Message dependency property, so XAML can bind
 * or style it.
 */
using System.Windows;
using System.Windows.Controls;
using MileTo.Wpf;
using MileTo.Wpf.Infrastructure;

using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace MileTo.Wpf.Controls;

public partial class SkeletonOverlayControl : UserControl
{
    /// <summary>
    /// The default text "Cargando…" applies whenever Message is not set.
    /// </summary>
    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(SkeletonOverlayControl), new PropertyMetadata("Cargando…"));

    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public SkeletonOverlayControl()
    {
        InitializeComponent();
    }
}
