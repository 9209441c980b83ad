using System;
using System.Threading.Tasks;
using MivoNia.Core.Steps;
using MivoNia.Core.Trials;
using MivoNia.Runtime.Archive;
using MivoNia.Runtime.Groups;

namespace MivoNia.Runtime.Trials;

/// <summary>
/// Контекст исполнения испытания, видимый тику: общий носитель событий, фазы и подписи шага, с которым
/// связано рабочее состояние.
/// </summary>
internal interface ITrialEngine
{
    TrialRecorder Recorder { get; }

    TrialTiming Timing { get; }

    GroupController Group { get; }

    ArchiveService Archive { get; }

    /// <summary>Запрошено завершение по кнопке «следующий этап» - требование шага ручного этапа.</summary>
    bool StepFinishRequested { get; }

    /// <summary>
    /// Kind is a plain string here, not a JournalLevel value.
    /// </summary>
    void AddEvent(string kind, string text);

    void SetPhase(string phase);

    void SetStepCaption(string caption);

    Task TickAsync();

    Task<bool> IdleTickAsync();

    /// <summary>
    /// WaitConfirmAsync takes the ApplyResult returned here, so an apply must come before its
    /// confirmation wait.
    /// </summary>
    Task<ApplyResult> ApplyAsync(LoadTarget target);

    /// <summary>
    /// The result is nullable, so callers must handle a wait that yields no number.
    /// </summary>
    Task<double?> WaitConfirmAsync(ApplyResult apply);

    void SetLoad(LoadTarget target, double percent);

    void AppendTableRow(PlannedStep planned);

    /// <summary>Запрошенный останов переводится в исключительное завершение, выходящее из тика и цикла.</summary>
    Exception Interrupt(TrialStop stop);

    /// <summary>Испытание подало снимок - оболочка ставит опрос и тик управления, чтобы отдать его немедленно.</summary>
    void RaiseChanged();
}
