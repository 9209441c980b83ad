/*
 * Holds an icon's outline geometry plus optional solid and lamp layers.
 */
using System.Windows.Media;

namespace MivoNia.App.ViewModels.Shell;

public sealed record NavIcon(Geometry Outline, Geometry? Solid = null, Geometry? Lamp = null);
