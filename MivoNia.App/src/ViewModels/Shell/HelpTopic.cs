namespace MivoNia.App.ViewModels.Shell;

/// <summary>Тема помощи: заголовок, шаги и раздел, к которому она относится.</summary>
public sealed record HelpTopic(string Title, string Steps, string Section);
