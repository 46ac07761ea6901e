/*
 * Holds one authority mode for a radio-style choice. The level, name and blurb are fixed at
 * construction, and IsSelected is the only property that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.ViewModels;

/// <summary>One selectable authority mode (radio).</summary>
public sealed partial class AuthorityChoice : ObservableObject
{
    public AuthorityChoice(AuthorityLevel authority, string name, string blurb)
    {
        Authority = authority;
        Name = name;
        Blurb = blurb;
    }

    public AuthorityLevel Authority { get; }

    public string Name { get; }

    public string Blurb { get; }

    [ObservableProperty]
    private bool _isSelected;
}
