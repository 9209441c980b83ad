using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.ViewModels.Common;
using MivoNia.Core.Model;

namespace MivoNia.App.ViewModels.Devices;

/// <summary>One value among those allowed for a parameter.</summary>
public sealed record ParameterCodeOption(ushort Code, string Text)
{
    /// <summary>
    /// Caption always returns Text unchanged.
    /// </summary>
    public string Caption => Text;
}
