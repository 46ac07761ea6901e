namespace NorraTia.App.Navigation;

/// <summary>An entry in the menu tree.</summary>
public abstract record MenuEntry;
