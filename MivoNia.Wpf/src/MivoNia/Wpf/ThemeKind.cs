/*
 * Declares an enum with two theme values, Light and Dark.
 */
using System.Windows;
using MivoNia.Core;

namespace MivoNia.Wpf;

public enum ThemeKind { Light, Dark }
