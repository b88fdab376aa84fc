namespace ServiceLib.ViewModels;

/// <summary>One server the user can pick, as the popover's and the servers page's lists show it.</summary>
public class GalvimexLocationRow(string id, string name, Func<string, Task> select) : GalvimexChoiceRow(id, name, string.Empty, select)
{
    /// <summary>The server's name, under the name the popover binds.</summary>
    public string Name => Label;
}
