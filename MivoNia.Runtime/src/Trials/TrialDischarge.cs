/*
 * Runs one battery discharge step, either a control discharge or an autonomy check, on a trial
 * engine. RunAsync measures open-circuit voltage, applies a group load and then ticks the engine
 * in a loop until an end condition fires, regulating the setpoint, appending table rows and
 * publishing progress on each tick. Operator-facing methods such as EndByCell, Cut,
 * AddTemperature, SetEnd and FinishEnd share state with that loop through the sync lock or
 * Volatile/Interlocked fields. After RunAsync returns, WaitEndAsync waits for end-of-discharge
 * data until FinishEnd or a timeout. Recompute can later re-apply temperature correction to step
 * results already stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MivoNia.Core.Steps;
using MivoNia.Core.Trials;
using MivoNia.Runtime.Groups;

namespace MivoNia.Runtime.Trials
{
    /// <summary>
    /// Общее для контрольного разряда и проверки автономии:умеет поддерживать
    /// заданную нагрузку, считать прогресс и заканчивать разряд по конечному
    /// напряжению.
    /// </summary>
    internal sealed class TrialDischarge
    {
        /// <summary>Расхождение уставки в процентах, ниже которого нагрузка не перенастраивается.</summary>
        private const double RegulatePercent = 0.5;

        /// <summary>Наибольшее ожидание точки без нагрузки перед разрядом, с.</summary>
        private const double OpenCircuitWaitS = 5;

        /// <summary>
        /// An end requested outside the voltage check, either by a cell entry (EndByCell) or by
        /// Cut. The first request wins and the loop reads it on its next tick. Evaluate copies
        /// Cell, CellV and Note into the stats.
        /// </summary>
        private sealed record EarlyEnd(
            DischargeEnd End, double TimeS, string? Note, int? Cell, double? CellV);

        private readonly ITrialEngine engine;
        private readonly GensetPassport passport;
        private readonly NormSet norms;
        private readonly TrialAccuracy accuracy;
        private readonly TrialGuards guards;
        /// <summary>
        /// The battery temperature from the trial description, passed to
        /// BatteryMath.CorrectionTemperature together with the readings and the end temperature.
        /// </summary>
        private readonly double? startTemperature;
        /// <summary>
        /// Passed to BatteryLoad.GroupKw to turn a battery target into group power, and used again
        /// for result.TargetKw.
        /// </summary>
        private readonly double stepVoltage;
        /// <summary>
        /// Guards progress, end data, readings, earlyEnd, approachWarned, openCircuitV, startS and
        /// waitingEnd; active and endFinished use Volatile/Interlocked instead.
        /// </summary>
        private readonly object sync = new();
        private readonly List<BatteryTemperatureReading> readings = [];

        private TrialRecorder Recorder
        {
            get { return this.engine.Recorder; }
        }

        private TrialDischargeProgress? progress;
        private double? endTemperature;

        /// <summary>Измеренные в конце разряда напряжения элементов.</summary>
        private List<double?>? endCells;

        /// <summary>Плотности электролита по элементам в конце разряда.</summary>
        private List<double?>? endDensities;

        private bool active;
        private bool waitingEnd;
        /// <summary>
        /// An int so that Interlocked.Exchange can set it; once it is nonzero, WaitEndAsync stops
        /// waiting.
        /// </summary>
        private int endFinished;
        /// <summary>
        /// Reset to null at the start of each RunAsync, so an early end from an earlier run is not
        /// carried over.
        /// </summary>
        private EarlyEnd? earlyEnd;
        /// <summary>
        /// Reset per run so that WarnApproach fires at most once per discharge.
        /// </summary>
        private bool approachWarned;
        /// <summary>
        /// Stays NaN until RunAsync records the measured value; it is also NaN when no direct
        /// sample was found.
        /// </summary>
        private double openCircuitV = double.NaN;
        private double startS = double.NaN;

        public TrialDischarge(ITrialEngine engine, TrialDescription description, TrialGuards guards, double stepVoltage)
        {
            this.engine = engine;
            this.passport = description.Passport;
            this.norms = description.Norms;
            this.accuracy = new TrialAccuracy(description.Equipment, description.Passport);
            this.guards = guards;
            this.startTemperature = description.BatteryTemperatureC;
            this.stepVoltage = stepVoltage;
        }

        /// <summary>Идёт разряд; меняется только в работающем потоке разряда.</summary>
        public bool Active
        {
            get { return Volatile.Read(in this.active); }
        }

        /// <summary>
        /// Последнее напряжение у батареи по последней секундной точке; NaN,
        /// если прямых данных нет.
        /// </summary>
        public double LastSecondV
        {
            get
            {
                TrialSample? sample = Recorder.LastSecond;
                // Only direct samples count; they are reduced to the battery terminals through
                // guards.AtBattery.
                return sample is { IsDirect: true } s ? this.guards.AtBattery(s).Udc : double.NaN;
            }
        }

        /// <summary>Напряжение без нагрузки в начале разряда.</summary>
        public double OpenCircuitV
        {
            get
            {
                lock (this.sync)
                {
                    return this.openCircuitV;
                }
            }
        }

        /// <summary>Начало разряда под нагрузкой; NaN вне разряда.</summary>
        public double StartS
        {
            get
            {
                lock (this.sync)
                {
                    return this.startS;
                }
            }
        }

        /// <summary>Пределы напряжения отстающего элемента по паспорту.</summary>
        public CellLimit CellLimit
        {
            get { return CellLimit.For(this.passport); }
        }

        /// <summary>
        /// Оператор занёс напряжение отстающего элемента — разряд
        /// заканчивается по элементу. false, если разряд не идёт или значение
        /// не годится.
        /// </summary>
        public bool EndByCell(int cell, double voltageV)
        {
            // Cell numbers are 1-based and the voltage must be positive and finite; entries made
            // while no discharge is running are rejected.
            if (!Active || cell < 1 || !double.IsFinite(voltageV) || voltageV <= 0)
            {
                return false;
            }
            lock (this.sync)
            {
                // A later entry does not overwrite an earlier end, but it still logs an event and
                // returns true.
                if (this.earlyEnd is null)
                {
                    this.earlyEnd = new EarlyEnd(DischargeEnd.Cell, Recorder.Elapsed, null, cell, voltageV);
                }
            }
            this.engine.AddEvent("measure", "Оператор: элемент № " + cell + " — " + TrialRunText.Volts(voltageV) + " В, предел " + CellLimit.Text + ": конец разряда по элементу.");
            return true;
        }

        /// <summary>
        /// Разряд завершается с указанной причиной; цикл разряда закончится на
        /// следующем такте.
        /// </summary>
        public void Cut(string reason, double timeS)
        {
            // Ignored outside a running discharge; the end is recorded as EndVoltage with the
            // reason as its Note.
            if (!Active)
            {
                return;
            }
            lock (this.sync)
            {
                // ??= keeps whichever early end came first, whether from Cut or EndByCell.
                this.earlyEnd ??= new EarlyEnd(DischargeEnd.EndVoltage, timeS, reason, null, null);
            }
        }

        public TrialDischargeProgress? Progress
        {
            get
            {
                lock (this.sync)
                {
                    return this.progress;
                }
            }
        }

        public bool WaitingEnd
        {
            get
            {
                lock (this.sync)
                {
                    return this.waitingEnd;
                }
            }
        }

        /// <summary>
        /// Данные конца разряда: температура, напряжения и плотности по
        /// элементам. Нечисловая температура и пустые списки не записываются.
        /// </summary>
        public void SetEnd(double? temperatureC, IReadOnlyList<double?> cells, IReadOnlyList<double?>? densities = null)
        {
            lock (sync)
            {
                // Stores null for a null or non-finite temperature.
                this.endTemperature = double.IsFinite(temperatureC ?? double.NaN)
                    ? (double.IsFinite(temperatureC!.Value) ? temperatureC : null) : null;
                // Lists are copied so that later changes to the caller's list do not reach the
                // stored data; a list that CellVoltages.Any rejects is stored as null.
                this.endCells = CellVoltages.Any(cells) ? cells.ToList() : null;
                this.endDensities = CellVoltages.Any(densities) ? densities!.ToList() : null;
            }
            // Raised after the lock is released.
            engine.RaiseChanged();
        }

        /// <summary>Плотности по элементам в конце разряда.</summary>
        public IReadOnlyList<double?>? EndDensities
        {
            get
            {
                lock (this.sync)
                {
                    // Returns a copy so callers cannot change the stored list outside the lock.
                    return this.endDensities?.ToList();
                }
            }
        }

        /// <summary>Температура и элементы конца разряда, если они записаны.</summary>
        public (double? Temperature, IReadOnlyList<double?>? Cells) End
        {
            get
            {
                lock (this.sync)
                {
                    return (this.endTemperature, this.endCells?.ToList());
                }
            }
        }

        public void AddTemperature(double temperatureC)
        {
            if (!double.IsFinite(temperatureC))
            {
                return;
            }
            lock (this.sync)
            {
                // Stamped with Recorder.Elapsed, the same clock as the samples, so ReadingsDuring
                // can window the readings against discharge times.
                this.readings.Add(new BatteryTemperatureReading(Recorder.Elapsed, temperatureC));
            }
            engine.AddEvent("measure", "Замер температуры батареи: " + TrialRunText.Number(temperatureC) + " °C.");
        }

        /// <summary>Замеры температуры батареи, сделанные во время испытания.</summary>
        public IReadOnlyList<BatteryTemperatureReading> Readings
        {
            get
            {
                lock (this.sync)
                {
                    return this.readings.ToList();
                }
            }
        }

        public void FinishEnd()
        {
            // Polled by WaitEndAsync on another path; Interlocked makes the write visible there.
            Interlocked.Exchange(ref this.endFinished, 1);
        }

        public TrialStopPlan StopPlan()
        {
            TrialDischargeProgress? p = Progress;
            // Uses the current target value, or 0 when there is no progress, and passes true for
            // the fifth argument when there is no progress or the target is not constant power;
            // the other arguments are fixed.
            return new TrialStopPlan(p?.Target.Value ?? 0, [0],
                100, true, p is null || !p.Target.ConstantPower, true);
        }

        public async Task RunAsync(PlannedStep planned, TrialStepResult result)
        {
            TrialStep step = planned.Step;
            bool autonomy = step.Checks.HasFlag(StepChecks.Autonomy);
            // The step cannot run without a discharge load, so it throws before anything is
            // applied.
            DischargeTarget target = BatteryLoad.ForStep(passport, step, step.Level)
                ?? throw new InvalidOperationException("Не задана нагрузка разряда.");
            double endVoltage = passport.EndVoltageV;

            // Время режима на уровне шага; проверка автономии идёт по своему
            // времени, от него зависит и отображаемый отсчёт.
            double ratedS = passport.DischargeHours * 3600 * 100 / (step.Level > 0 ? step.Level : 100);
            // A missing AutonomyMinutes gives a 0 s limit, so the check ends by duration at the
            // first tick that reaches the limit test.
            double limitS = autonomy ? (passport.AutonomyMinutes ?? 0) * 60 : BatteryMath.TimeLimitFactor * ratedS;
            double expectedS = autonomy ? limitS : ratedS;
            bool table = step.Checks.HasFlag(StepChecks.Table);
            // The table interval comes back in minutes and is converted to seconds here.
            double tableInterval = BatteryMath.TableIntervalMin(step, expectedS) * 60;

            string what = autonomy ? "проверка автономии" : "контрольный разряд";
            engine.SetPhase(what + ": напряжение без нагрузки");

            // Замер без нагрузки берётся не из последней точки, которая может
            // оказаться раньше шага, а из точки не раньше секунды после его
            // начала. Выжидание ограничено: без ПЛК точки не будет никогда,
            // и бесконечный цикл повесил бы выполнение испытания.
            double stepStart = Recorder.Elapsed;
            TrialSample? lastNow;
            // Waits for a direct sample stamped at least 1 s after stepStart; the 1e-9 absorbs
            // floating-point error in the timestamps.
            while ((lastNow = Recorder.LastSecond) is not { IsDirect: true } || lastNow.Value.TimeS < stepStart + 1 - 1e-9)
            {
                // Gives up after OpenCircuitWaitS seconds of recorder time.
                if (Recorder.Elapsed - stepStart >= OpenCircuitWaitS)
                {
                    break;
                }
                await this.engine.TickAsync().ConfigureAwait(false);
            }

            // NaN when the latest second has no direct positive voltage; the starting setpoint
            // then falls back to rated voltage.
            double open = Recorder.LastSecond is { IsDirect: true, Udc: > 0 } s
                ? this.guards.AtBattery(s).Udc : double.NaN;

            double start = Recorder.Elapsed;
            // The step start is taken before the load is applied.
            result.StartS = start;
            this.engine.AddEvent("step", TrialRunText.Capitalize(what) + ": " + target.Text
                + (autonomy ? ", " + TrialRunText.Duration(limitS) : " до конечного напряжения " + TrialRunText.Volts(endVoltage) + " В")
                + "; напряжение без нагрузки — " + (double.IsFinite(open) ? TrialRunText.Volts(open) + " В" : "нет данных")
                + "; предел отстающего элемента — " + CellLimit.Text + ".");
            this.engine.Archive?.TrialEvent(this.engine.Group, $"шаг «{step.Caption}»: {what} {target.Text}");
            this.engine.SetPhase(what + ": включение нагрузки " + target.Text);

            // Стартовая уставка — по напряжению без нагрузки, а без него по номинальному.
            double loadV = double.IsFinite(open) ? open : passport.RatedVoltageV;
            // Per-run state is reset before Active becomes true, so nothing from a previous
            // discharge leaks into this one.
            lock (this.sync)
            {
                this.openCircuitV = open;
                this.startS = start;
                this.earlyEnd = null;
                this.approachWarned = false;
            }
            // No loaded reading exists yet, so the same voltage serves as both group and battery
            // voltage.
            double appliedKw = await ApplyAsync(target, loadV, loadV).ConfigureAwait(false);
            double lastApply = Recorder.Elapsed;
            // Starting nextRow at start writes the first row on the first tick; infinity disables
            // rows.
            double nextRow = table ? start : double.PositiveInfinity;
            // NaN means the load is currently within tolerance.
            double outsideSince = double.NaN;
            LiveCapacity live = new(start);
            DischargeEnd end;
            double endS;
            EarlyEnd? early;

            // Set only after the load is applied; EndByCell and Cut are ignored before this point.
            Volatile.Write(ref this.active, true);
            try
            {
                while (true)
                {
                    // Each iteration waits for one engine tick.
                    await this.engine.TickAsync().ConfigureAwait(false);
                    double now = Recorder.Elapsed;

                    // Checks run in the order early end, end voltage, time limit, operator finish,
                    // so an earlier check wins when several hold in the same tick.
                    lock (this.sync)
                    {
                        early = this.earlyEnd;
                    }
                    if (early is not null)
                    {
                        end = early.End;
                        // The end is clamped to start so that a Cut time earlier than start cannot
                        // give a negative duration.
                        endS = Math.Max(start, early.TimeS);
                        break;
                    }

                    // Only the last 10 s since start are inspected; EndReachedAt returns the time
                    // the reduced voltage reached the end voltage, or null.
                    System.Collections.Generic.IReadOnlyList<TrialSample> window = Recorder.SecondsSince(Math.Max(start, now - 10));
                    double? reached = BatteryMath.EndReachedAt(AtBattery(window), start, endVoltage);
                    if (reached is double reachedS)
                    {
                        endS = reachedS;
                        end = DischargeEnd.EndVoltage;
                        break;
                    }

                    // An autonomy check ends normally at exactly start+limitS; a control discharge
                    // that exceeds TimeLimitFactor times the rated time is interrupted with
                    // immediate unload.
                    if (now - start >= limitS)
                    {
                        if (autonomy)
                        {
                            endS = start + limitS;
                            end = DischargeEnd.Duration;
                            break;
                        }
                        throw this.engine.Interrupt(new TrialStop(
                            "время разряда больше " + TrialText.Number(BatteryMath.TimeLimitFactor, 1) + " времени режима на этом уровне "
                            + "(" + TrialRunText.Duration(limitS) + ") — батарея не разряжается до конечного напряжения: проверьте режим и ёмкость в паспорте",
                            TrialUnload.Immediate));
                    }

                    // Operator finish ends the discharge at the current time.
                    if (this.engine.StepFinishRequested)
                    {
                        endS = now;
                        end = DischargeEnd.Operator;
                        break;
                    }

                    // At most one row is written per tick; adding the interval keeps rows on a
                    // fixed grid from start.
                    if (now >= nextRow)
                    {
                        this.engine.AppendTableRow(planned);
                        nextRow += tableInterval;
                    }

                    // Уставка пересчитывается по напряжению группы и у батареи
                    // не чаще периода регулирования и только при заметном
                    // расхождении с заданной мощностью.
                    if (Recorder.LastSecond is { IsDirect: true, Udc: > 0 } last && last.TimeS >= start)
                    {
                        TrialSample atBattery = this.guards.AtBattery(last);
                        // The setpoint is re-evaluated no more often than BatteryRegulateS.
                        if (now - lastApply >= this.engine.Timing.BatteryRegulateS)
                        {
                            // Group voltage sets the load, and battery voltage converts constant
                            // power into current.
                            double trackedKw = GroupKw(target, last.Udc, atBattery.Udc);
                            // Example: with 10 kW applied, a tracked 10.04 kW (0.4 %) is left
                            // alone, while 10.06 kW (0.6 %) is reapplied. An applied value of 0 or
                            // less always forces a reapply.
                            if (appliedKw <= 0 || Math.Abs(trackedKw - appliedKw) / appliedKw * 100 > RegulatePercent)
                            {
                                appliedKw = await ApplyAsync(target, last.Udc, atBattery.Udc).ConfigureAwait(false);
                                lastApply = Recorder.Elapsed;
                            }
                        }

                        // Отклонение больше чем на 10 % дольше минуты
                        // регулятором не отрабатывается — разряд прерывается.
                        // Первые 10 секунд — выход на режим со стартовой уставки.
                        double deviation = (target.Measured(atBattery) - target.Value) / target.Value * 100;
                        // Example: for a 100 A target, 89 A gives −11 % and starts the timer. The
                        // deviation is non-finite when the target is 0 and is then ignored, and
                        // the first 10 s are skipped.
                        if (now - start >= 10 && double.IsFinite(deviation) && Math.Abs(deviation) > 10)
                        {
                            if (double.IsNaN(outsideSince))
                            {
                                outsideSince = now;
                            }
                            // The deviation must stay outside tolerance for 60 s in a row, since
                            // any tick back within tolerance resets outsideSince.
                            if (now - outsideSince >= 60)
                            {
                                throw this.engine.Interrupt(new TrialStop(
                                    (target.ConstantPower ? "мощность" : "ток") + " разряда отличается от заданного " + target.Text + " больше чем на " + TrialText.Number(10, 3) + " % дольше " + TrialRunText.Duration(60) + " — "
                                    + "нагрузку не удержать",
                                    TrialUnload.Immediate));
                            }
                        }
                        else
                        {
                            outsideSince = double.NaN;
                        }

                        WarnApproach(atBattery.Udc);
                    }
                    // Progress is refreshed on every tick, even when no new direct sample arrived.
                    Update(autonomy, target, start, now, live, limitS, endVoltage, what);
                }
            }
            catch (TrialRun.TrialInterruptException)
            {
                // При прерывании набранный к этому моменту разряд всё равно
                // оценивается, чтобы он остался в результате шага.
                Volatile.Write(ref this.active, false);
                // Uses the current time as the end with DischargeEnd.Interrupted, so the step
                // result still gets stats before the exception is rethrown.
                Evaluate(result, target, start, Recorder.Elapsed, DischargeEnd.Interrupted, open, autonomy, null);
                lock (this.sync)
                {
                    this.startS = double.NaN;
                    this.progress = null;
                }
                // Rethrows so the engine's interrupt handling continues.
                throw;
            }

            // Cleared before unloading, so late EndByCell or Cut calls are ignored.
            Volatile.Write(ref this.active, false);
            if (table)
            {
                // Writes a final row at the end of the discharge.
                this.engine.AppendTableRow(planned);
            }
            await RemoveLoadAsync().ConfigureAwait(false);
            lock (this.sync)
            {
                this.startS = double.NaN;
                this.progress = null;
            }

            // Evaluated with the loop's endS rather than the unload time; result.EndS below does
            // include the unload time.
            DischargeStats stats = Evaluate(result, target, start, endS, end, open, autonomy, early);
            result.EndS = Recorder.Elapsed;
            if (end is DischargeEnd.Operator)
            {
                result.FinishedEarly = true;
                result.Notes.Add("Разряд завершён оператором досрочно через " + TrialText.Duration(stats.DurationS) + ".");
            }

            // EndText may return null, in which case no note is added.
            string? endText = TrialEvaluator.EndText(stats);
            if (endText is not null)
            {
                result.Notes.Add(endText + ".");
            }
            // Operator finish and any other end kind fall to the default text.
            this.engine.AddEvent("step", end switch
            {
                DischargeEnd.Cell =>
                    "Разряд завершён по элементу № " + stats.EndCell + ": " + TrialRunText.Volts(stats.EndCellV ?? double.NaN) + " В через " + TrialText.Duration(stats.DurationS) + "; "
                    + "отдано " + TrialText.Number(stats.CapacityAh, 2) + " А·ч.",
                DischargeEnd.EndVoltage when stats.EndNote is not null =>
                    "Разряд завершён: " + stats.EndNote + " через " + TrialText.Duration(stats.DurationS) + "; "
                    + "отдано " + TrialText.Number(stats.CapacityAh, 2) + " А·ч.",
                DischargeEnd.EndVoltage =>
                    "Разряд завершён: конечное напряжение " + TrialRunText.Volts(endVoltage) + " В через " + TrialText.Duration(stats.DurationS) + "; "
                    + "отдано " + TrialText.Number(stats.CapacityAh, 2) + " А·ч.",
                DischargeEnd.Duration =>
                    "Проверка автономии завершена: " + TrialText.Duration(stats.DurationS) + ", наименьшее напряжение "
                    + TrialRunText.Volts(stats.MinV) + " В; отдано " + TrialText.Number(stats.CapacityAh, 2) + " А·ч.",
                _ => "Разряд прекращён оператором через " + TrialText.Duration(stats.DurationS) + "; отдано " + TrialText.Number(stats.CapacityAh, 2) + " А·ч.",
            });
        }

        /// <summary>
        /// Один раз за разряд предупреждает, что среднее напряжение элемента
        /// подошло к конечному ближе чем на 0,1 В: пора измерять отстающие
        /// элементы.
        /// </summary>
        private void WarnApproach(double batteryV)
        {
            // A single-cell battery or a non-finite voltage gives no warning.
            if (this.passport.CellCount <= 1 || !double.IsFinite(batteryV))
            {
                return;
            }
            double cellV = batteryV / this.passport.CellCount;
            // Example: with 24 cells and an end voltage of 1.75 V per cell, 48 V averages 2.0 V
            // and returns here, while 44.16 V averages 1.84 V and warns.
            if (cellV > this.passport.EndCellVoltageV + 0.1)
            {
                return;
            }
            lock (this.sync)
            {
                // Check-and-set under the lock lets exactly one caller warn; the event itself is
                // raised outside the lock.
                if (this.approachWarned)
                {
                    return;
                }
                this.approachWarned = true;
            }
            this.engine.AddEvent("warning",
                "Среднее напряжение элемента " + TrialRunText.Volts(cellV) + " В — конец разряда близко: измерьте напряжения отстающих элементов; "
                + "предел элемента — " + CellLimit.Text + ".");
        }

        /// <summary>Итоги разряда и показатели батареи для результата шага.</summary>
        private DischargeStats Evaluate(TrialStepResult result, DischargeTarget target, double start, double endS, DischargeEnd end, double open, bool autonomy, EarlyEnd? early)
        {
            // Stats are built from every sample since start, reduced to battery terminals.
            DischargeStats stats = BatteryMath.Stats(AtBattery(Recorder.SecondsSince(start)),
                target, start, endS, end, passport.EndVoltageV, open, autonomy);
            if (early is not null)
            {
                // Досрочный конец переносит в итоги элемент, его напряжение и пояснение.
                stats = stats with { EndCell = early.Cell, EndCellV = early.CellV, EndNote = early.Note };
            }
            double? endTemperatureC;
            List<BatteryTemperatureReading> all;
            lock (this.sync)
            {
                endTemperatureC = this.endTemperature;
                all = this.readings.ToList();
            }
            // Capacity is corrected with a temperature built from the start temperature, the
            // readings near this discharge and the end temperature.
            stats = BatteryMath.WithCapacity(stats, passport, CorrectionTemperature(stats, all, endTemperatureC));
            result.Discharge = stats;
            // Computed at rated voltage, so it does not depend on the voltage measured during the
            // run.
            result.TargetKw = BatteryLoad.GroupKw(target, passport.RatedVoltageV, stepVoltage);
            // Null for a constant-power target.
            result.TargetA = target.ConstantPower ? null : target.Value;
            // Earlier battery indicators are removed so that re-evaluation does not duplicate
            // them.
            result.Indicators.RemoveAll(indicator => TrialIndicators.IsBattery(indicator.Indicator));
            result.Indicators.AddRange(Evaluate(stats));
            return stats;
        }

        private IEnumerable<IndicatorResult> Evaluate(DischargeStats stats)
        {
            // Each indicator goes through the accuracy adjustment with a context that carries
            // these stats.
            return TrialEvaluator.Discharge(norms, this.passport, stats)
                .Select(indicator => this.accuracy.Apply(indicator, new DeltaContext(this.norms) { Discharge = stats }));
        }

        /// <summary>
        /// Пересчитывает ёмкость и показатели батареи уже записанных шагов по
        /// введённым температурам.
        /// </summary>
        public void Recompute(IEnumerable<TrialStepResult> steps)
        {
            // Only the RD 34 correction depends on the entered temperatures; other methods
            // leave stored results as they are.
            if (this.passport.CorrectionMethod is not BatteryCorrection.Rd34)
            {
                return;
            }
            // The temperatures are read once under the lock and shared by every step below.
            double? endTemperatureC;
            List<BatteryTemperatureReading> all;
            lock (this.sync)
            {
                endTemperatureC = this.endTemperature;
                all = this.readings.ToList();
            }
            // Steps without discharge stats are skipped; each step's readings are windowed by its
            // own StartS and EndS.
            foreach (TrialStepResult result in steps)
            {
                DischargeStats? stats = result.Discharge;
                if (stats is null)
                {
                    continue;
                }
                DischargeStats corrected = BatteryMath.WithCapacity(stats, this.passport,
                    CorrectionTemperature(stats, all, endTemperatureC));
                result.Discharge = corrected;
                result.Indicators.RemoveAll(indicator => TrialIndicators.IsBattery(indicator.Indicator));
                result.Indicators.AddRange(Evaluate(corrected));
            }
        }

        /// <summary>
        /// Замеры температуры, сделанные во время разряда и в пределах минуты
        /// до его начала и после конца.
        /// </summary>
        private static List<BatteryTemperatureReading> ReadingsDuring(
            DischargeStats stats, IEnumerable<BatteryTemperatureReading> readings)
        {
            // Example: for a discharge from 1000 to 5000 s, a reading at 950 s is kept and one at
            // 5070 s is dropped.
            return readings.Where(reading =>
                    reading.TimeS >= stats.StartS - 60
                    && reading.TimeS <= stats.EndS + 60)
                .ToList();
        }

        private double? CorrectionTemperature(
            DischargeStats stats,
            IEnumerable<BatteryTemperatureReading> current,
            double? end)
        {
            return BatteryMath.CorrectionTemperature(this.passport, this.startTemperature,
                ReadingsDuring(stats, current), end);
        }

        /// <summary>
        /// Задаёт нагрузку группы для режима разряда и возвращает заданную
        /// мощность, кВт.
        /// </summary>
        private async Task<double> ApplyAsync(DischargeTarget target, double loadV, double batteryV)
        {
            // Returns the unrounded kW even though the command is sent in whole watts.
            double kw = GroupKw(target, loadV, batteryV);
            // kW becomes watts rounded to a long; the second field is 0.
            LoadTarget load = new((long)Math.Round(kw * 1000), 0);
            await this.engine.ApplyAsync(load).ConfigureAwait(false);
            // The load is shown as a percent of rated power, or 0 when rated power is not
            // positive.
            this.engine.SetLoad(load, this.passport.RatedPowerKw > 0 ? kw / passport.RatedPowerKw * 100 : 0);
            return kw;
        }

        /// <summary>Мощность группы для режима разряда.</summary>
        private double GroupKw(DischargeTarget target, double loadV, double batteryV)
        {
            // A current target is converted directly using the step voltage.
            if (!target.ConstantPower)
            {
                return BatteryLoad.GroupKw(target, loadV, this.stepVoltage);
            }
            // Постоянная мощность у батареи пересчитывается в ток по
            // напряжению у батареи.
            if (!(batteryV > 0))
            {
                return 0;
            }
            double current = target.Value * 1000 / batteryV;
            return BatteryLoad.GroupKw(DischargeTarget.Current(current), loadV, this.stepVoltage);
        }

        /// <summary>
        /// Напряжение у батареи: точки приводятся по паспортной кабельной
        /// линии, если она задана верно.
        /// </summary>
        private IReadOnlyList<TrialSample> AtBattery(IReadOnlyList<TrialSample> samples)
        {
            // A missing or invalid reduction line passes null.
            return TrialMath.ReduceToGenerator(samples, this.passport.ReductionLine is { IsValid: true } l ? l : null);
        }

        private async Task RemoveLoadAsync()
        {
            engine.SetPhase("снятие нагрузки");
            // The zero setpoint is sent first and the local load state is set to zero before
            // confirmation arrives.
            ApplyResult command = await engine.ApplyAsync(new LoadTarget(0, 0)).ConfigureAwait(false);
            this.engine.SetLoad(new LoadTarget(0, 0), 0);
            // A null confirmation only changes the logged message; nothing is retried.
            double? start = await engine.WaitConfirmAsync(command).ConfigureAwait(false);
            this.engine.AddEvent("unload", start is null ? "Уставка 0 передана; ПЛК не подтвердил снятие нагрузки." : "Нагрузка снята.");
        }

        private void Update(bool autonomy, DischargeTarget target, double start, double now, LiveCapacity live, double limitS, double endVoltage, string what)
        {
            // The 1e-6 offset excludes the last sample already counted; Add also skips any sample
            // at or before LastS.
            live.Add(Recorder.SecondsSince(live.LastS + 1e-6));
            // The remaining time is extrapolated from the last 600 s of battery-reduced samples.
            double? remaining = BatteryMath.RemainingS(AtBattery(Recorder.SecondsSince(now - 600)),
                now, endVoltage, 600);
            // Constant power measures elapsed time against rated hours; current measures amp-hours
            // against rated capacity. Example: 25 Ah of 100 Ah gives 25 %.
            double? percentByCapacity = target.ConstantPower
                ? (passport.DischargeHours <= 0 ? null : (now - start) / (passport.DischargeHours * 3600) * 100)
                : (passport.RatedCapacityAh <= 0 ? null : live.Ah / passport.RatedCapacityAh * 100);
            // Example for current: (100 − 25) Ah at 10 A gives 7.5 h, which is 27000 s. Both
            // capacity values are null during an autonomy check.
            double? leftByCapacity = target.ConstantPower
                ? (passport.DischargeHours <= 0 ? null : Math.Max(0, passport.DischargeHours * 3600 - (now - start)))
                : (passport.RatedCapacityAh <= 0 || target.Value <= 0 ? null : Math.Max(0, (passport.RatedCapacityAh - live.Ah) / target.Value * 3600));
            TrialDischargeProgress next = new(autonomy, target, start, now - start, live.Ah,
                autonomy ? null : percentByCapacity, remaining,
                limitS, endVoltage, autonomy ? null : leftByCapacity);
            lock (this.sync)
            {
                this.progress = next;
            }
            // An autonomy check shows a countdown to its limit; otherwise the forecast text, or a
            // fallback when the forecast is null.
            string forecast = autonomy ? "осталось " + TrialRunText.Duration(limitS - (now - start)) : next.Forecast ?? "напряжение пока не падает";
            engine.SetPhase(what + ": " + TrialRunText.Duration(now - start) + " · отдано " + TrialText.Number(live.Ah, 2) + " А·ч · " + forecast);
        }

        public async Task WaitEndAsync()
        {
            TrialTiming timing = this.engine.Timing;
            // Returns at once when the data was already finished or when the wait is disabled.
            if (Volatile.Read(in this.endFinished) != 0 || timing.BatteryEndWaitS <= 0)
            {
                return;
            }
            lock (this.sync)
            {
                this.waitingEnd = true;
            }
            this.engine.SetStepCaption("Данные в конце разряда");
            // The deadline runs on recorder time.
            double deadline = Recorder.Elapsed + timing.BatteryEndWaitS;
            try
            {
                // The loop ends on FinishEnd, on the deadline, or when IdleTickAsync returns
                // false.
                while (Volatile.Read(in this.endFinished) == 0 && Recorder.Elapsed < deadline)
                {
                    engine.SetPhase("разряд закончен — введите данные в конце разряда и нажмите «Завершить испытание»; само завершится через " + TrialRunText.Duration(deadline - Recorder.Elapsed));
                    if (!await engine.IdleTickAsync().ConfigureAwait(false))
                    {
                        break;
                    }
                }
            }
            finally
            {
                // Cleared in finally so that WaitingEnd cannot stay true after an exception.
                lock (this.sync)
                {
                    this.waitingEnd = false;
                }
            }
        }

        /// <summary>
        /// Отданная ёмкость, накапливаемая по секундным точкам тока методом
        /// трапеций; промежуток между точками учитывается не больше 5 секунд.
        /// </summary>
        private sealed class LiveCapacity
        {
            /// <summary>
            /// NaN until the first point, which is then counted with its own current alone.
            /// </summary>
            private double lastCurrent = double.NaN;

            public LiveCapacity(double startS)
            {
                this.LastS = startS;
            }

            public double LastS { get; private set; }
            public double Ah { get; private set; }

            public void Add(IEnumerable<TrialSample> seconds)
            {
                foreach (TrialSample second in seconds)
                {
                    // Non-finite currents and points at or before LastS are skipped.
                    if (!double.IsFinite(second.Idc) || second.TimeS <= this.LastS)
                    {
                        continue;
                    }
                    // The gap is capped at MaxGapS so a pause in the data does not inflate
                    // capacity. Example: 10 A at t=100 followed by 12 A at t=101 adds 11·1/3600
                    // Ah.
                    double dt = Math.Min(BatteryMath.MaxGapS, second.TimeS - this.LastS);
                    this.Ah += (double.IsNaN(this.lastCurrent) ? second.Idc : (this.lastCurrent + second.Idc) / 2) * dt / 3600;
                    this.lastCurrent = second.Idc;
                    this.LastS = second.TimeS;
                }
            }
        }
    }
}
