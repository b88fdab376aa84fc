using ReactiveUI;
using ServiceLib.Models.Configs;

namespace ServiceLib.Base;

/// <summary>Base of the view models that read the shared config.</summary>
public class MyReactiveObject : ReactiveObject
{
    protected Config? _config;
}
