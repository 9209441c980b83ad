/*
 * Pairs an id with a display title for selection lists; ToString returns the title, so controls
 * that render an item as text show it.
 */
using Microsoft.Win32;
using MivoNia.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.Core.Model;
using MivoNia.Core.Trials;
using MivoNia.Presentation.Trials;
using MivoNia.Reports;
using MivoNia.Reports.Protocol;
using MivoNia.Runtime.Trials;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>Вариант выбора: программа испытания или изделие.</summary>
public sealed record TrialOption(string Id, string Title)
{
    public override string ToString() => Title;
}
