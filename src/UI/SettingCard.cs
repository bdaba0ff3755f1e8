/*
 * Declares a settings-row control as four dependency properties on a ContentControl: a glyph
 * string plus header, description and footer objects. Because they are dependency properties, a
 * style or template can bind to them and values can come from bindings or resources. Header,
 * Description and Footer are typed as object, so each can hold plain text or a whole element.
 * Content is whatever the ContentControl carries.
 */
using System.Windows;
using System.Windows.Controls;

namespace PadPilot.UI;

/// <summary>
/// A settings row in the manner of WinUI 3's SettingsCard. One row is a glyph, a title with
/// a description under it, and an editor at the trailing edge — so every setting answers
/// three questions in the same place: what is it, what is it for, and what do I change.
/// </summary>
public sealed class SettingCard : ContentControl
{
    /// <summary>A Segoe MDL2 / Fluent glyph shown at the leading edge.</summary>
    public string Glyph
    {
        get => (string)GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    /// <summary>
    /// Defaults to an empty string rather than null, so a card without a glyph still has a string
    /// value to bind to.
    /// </summary>
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(SettingCard), new PropertyMetadata(""));

    /// <summary>The setting's name.</summary>
    public object? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    /// <summary>
    /// Defaults to null, so a card without a header leaves this property unset.
    /// </summary>
    public static readonly DependencyProperty HeaderProperty =
        DependencyProperty.Register(nameof(Header), typeof(object), typeof(SettingCard), new PropertyMetadata(null));

    /// <summary>What the setting is for, one line, under the name.</summary>
    public object? Description
    {
        get => GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(object), typeof(SettingCard), new PropertyMetadata(null));

    /// <summary>An inline reveal directly under the row, in the manner of WinUI's SettingsExpander footer.</summary>
    public object? Footer
    {
        get => GetValue(FooterProperty);
        set => SetValue(FooterProperty, value);
    }

    /// <summary>
    /// Like Header and Description, typed as object with a null default, so it can hold any element
    /// or be left empty.
    /// </summary>
    public static readonly DependencyProperty FooterProperty =
        DependencyProperty.Register(nameof(Footer), typeof(object), typeof(SettingCard), new PropertyMetadata(null));
}
