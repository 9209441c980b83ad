using MivoNia.Core.Model;
using MivoNia.Runtime.Control;

namespace MivoNia.App.ViewModels.Groups.Tiles;

/// <summary>Источник параметра для правки на плитке: `Key` — ключ выбора,
/// `Controller` — применение, `Parameter` — описание параметра.</summary>
public sealed record TileParameterSource(
    string Key,
    ParameterController Controller,
    ParameterModel Parameter);
