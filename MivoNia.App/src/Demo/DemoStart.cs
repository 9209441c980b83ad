using System.Windows;
using MivoNia.App.Services;

namespace MivoNia.App.Demo;

/// <summary>
/// Computing of the resolved start of the demo copy: the module from the command line or from the picker, the way to
/// its catalog folder in the local application data (or under "--data"), and the original arguments of the utility
/// with the explicit "--module" (DESIGN.md §12).
/// </summary>
internal static class DemoStart
{
    public static DemoChoice? Choose(IReadOnlyList<string> args)
    {
        var modules = DemoData.Modules();
        // An empty catalog is a build error, so it throws rather than showing an empty picker.
        if (modules.Count == 0) throw new InvalidOperationException("\u0412"
            + " \u0441\u0431\u043E\u0440\u043A\u0435 \u043D\u0435\u0442 \u0434\u0430\u043D\u043D\u044B\u0445"
            + " \u0434\u0435\u043C\u043E-\u043C\u043E\u0434\u0443\u043B\u0435\u0439.");
        var id = AppPaths.Argument(args, "--module");
        var module = id is null
            ? null
            : modules.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
        if (module is null)
        {
            var picker = new DemoPickerWindow(modules);
            var snapshots = AppPaths.Argument(args, "--snapshot");
            if (snapshots is not null)
                picker.ContentRendered += (_, _) =>
                {
                    MivoNia.Wpf.VisualSnapshot.SavePng((FrameworkElement)picker.Content, Path.Combine(snapshots, "00-demo-picker.png"));
                    picker.Pick(modules[0]);
                };
            picker.ShowDialog();
            module = picker.Selected;
            if (module is null) return null;
        }
        // Each module gets its own subfolder, so modules never share data.
        var folder = AppPaths.Argument(args, "--data") ?? DemoData.DefaultRoot;
        return new DemoChoice(module,
            AppPaths.ForFolder(Path.Combine(folder, module.Id)),
            AppPaths.Without(args, "--module").Concat(new[] { "--module", module.Id }).ToArray());
    }
}

/// <param name="Arguments">
/// The original arguments of the utility with the explicit "--module" of the chosen module in place of any given one.
/// </param>
internal sealed record DemoChoice(DemoModule Module, AppPaths Paths, string[] Arguments);
