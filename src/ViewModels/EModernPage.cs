namespace v2rayN.ViewModels;

/// <summary>
/// Modern UI shell page the user is on.
/// </summary>
public enum EModernPage
{
    Home,
    Nodes,
    Settings,
    Groups
}
