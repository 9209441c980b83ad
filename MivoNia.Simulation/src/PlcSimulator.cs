/*
 * Simulates a load-bank controller behind a Modbus server, keeping every value a client can read
 * in one register bank that both the control server and an optional shared server serve. Client
 * writes first pass FilterWrite, which rejects any write that touches a non-writable register.
 * They then reach OnWritten, which turns the written words into pending step masks, switch and fan
 * commands, alarm resets, heartbeat times, AUTO mode changes and load setpoints. Step is called by
 * the StartTimer loop or directly; it advances the model clock, completes switching, applies
 * pending masks after the response delay, runs AUTO, fans, meters and the optional AC and DC test
 * sources, then republishes the registers. One lock guards the shared state, and the test-bench
 * setters change state under it and republish what they touched. The constructor fills the
 * registers, and Start or Listen must be called before clients can connect.
 */
using System.Globalization;
using MivoNia.Core;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Core.Registers;
using MivoNia.Core.Steps;
using MivoNia.Modbus;

namespace MivoNia.Simulation;

public sealed class PlcSimulator : IAsyncDisposable
{
    /// <summary>Реактивная доля мощности вентилятора, питаемого от нагружаемой сети.</summary>
    private const double FanReactiveRatio = 0.75;

    /// <summary>Мощность вентилятора по умолчанию, кВт.</summary>
    public const double DefaultFanPowerKw = 1.5;

    /// <summary>
    /// Single lock for the mutable simulation state: Step, OnWritten, GetState and the setters that
    /// change steps, apparatus, alarms, meters or sources take it, so model state and the registers
    /// published from it change together.
    /// </summary>
    private readonly object sync = new();
    private readonly DeviceTypeModel type;
    private readonly SimulationOptions options;
    private readonly Random random;
    /// <summary>
    /// Indexed like type.Inputs; sections find their input through section.Input.Index into this
    /// array, and the public setters take the same index.
    /// </summary>
    private readonly InputSim[] inputs;
    private readonly ApparatusSim[] apparatus;
    private readonly MeterSim[] meters;
    /// <summary>
    /// The non-DC inputs in their original order; SourceLoad sums them and StepMeter shares them
    /// among the AC meters by position.
    /// </summary>
    private readonly InputSim[] acInputs;
    /// <summary>
    /// Number of AC meters, used as the divisor in the round-robin in StepMeter; the lambda checks
    /// it is above zero before using it.
    /// </summary>
    private readonly int acMeters;
    /// <summary>
    /// One uint per 32 alarm bits holding the live conditions; PublishDcMeter reads them through
    /// IsCondition to zero a faulty meter reading at once.
    /// </summary>
    private readonly uint[] alarmConditions;
    /// <summary>
    /// Latched copy of the alarms: a bit set by a condition stays set until a reset copies the
    /// conditions over it, and only this array is published and read by IsLatched.
    /// </summary>
    private readonly uint[] alarmLatched;
    private bool breakersLocked;
    private ControlMode mode;
    private TimeSpan clock;
    private DateTimeOffset? lastHeartbeat;
    /// <summary>
    /// Last whole second of the model clock seen by StepSource; -1 makes the first call count as a
    /// new second and flush the meter averages.
    /// </summary>
    private long sourceSecond = -1;
    private CancellationTokenSource? timer;
    private Task? timerTask;
    private GeneratorSettings sourceSettings;
    private GeneratorModel? generator;
    private SourceSample? sourceSample;
    private DcSourceSettings dcSettings;
    private DcSourceModel? dcModel;
    private DcSourceSample? dcSample;
    /// <summary>
    /// Sum of DC input conductances from the latest StepDcSource; PublishDcMeter divides each
    /// input's conductance by it to share the source current.
    /// </summary>
    private double dcConductance;
    /// <summary>
    /// Volatile because the property and UpdateConnectionCounters read and write it without taking
    /// the lock, and the latter can run from server ClientsChanged events.
    /// </summary>
    private volatile bool controlOccupied;
    /// <summary>
    /// Zero means meters publish on every call to PublishMeters; the setter turns negative values
    /// into zero.
    /// </summary>
    private TimeSpan meterUpdatePeriod;

    /// <summary>
    /// The steps below run in order: inputs must exist before DefaultRatedPowerKw feeds the
    /// generator settings, and the write hooks are attached before InitializeRegisters fills the
    /// bank.
    /// </summary>
    public PlcSimulator(DeviceModel device, SimulationOptions? options = null)
    {
        // Тип — снимок на момент запуска: изменения таблицы регистров в окне
        // конструктора применяются к новому запуску, а не к идущей работе.
        Device = device;
        type = device.Type;
        this.options = options ?? new SimulationOptions();
        // With RandomSeed set, the step spread, fan start currents, current drift, measurement
        // noise and the source models all draw from one seeded sequence, so a run can be repeated.
        random = this.options.RandomSeed is { } seed ? new Random(seed) : new Random();
        Bank = new RegisterBank(type.RegisterCount);
        Server = new ModbusServer(Bank);
        inputs = type.Inputs.Select(input => new InputSim(input)).ToArray();
        // Разброс мощности ступеней (±StepPowerSpread) и изношенные ступени из
        // настроек: доля номинала, с которой ступень реально нагружает сеть.
        foreach (var input in inputs)
        {
            // Each step gets a load factor that OnPower multiplies into its nominal power; it
            // stays 1 when no spread or wear is configured.
            for (int step = 0; step < input.Factor.Length; step++)
            {
                // Uniform spread around 1: with StepPowerSpread 0.05 and NextDouble 0.8 the factor
                // is 1 + (1.6 − 1) × 0.05 = 1.03.
                if (this.options.StepPowerSpread > 0)
                    input.Factor[step] = 1 + (random.NextDouble() * 2 - 1) * this.options.StepPowerSpread;
                // Checked after the spread, so a worn step's configured fraction replaces any
                // random factor; the key is the input's Model.Index and the zero-based step.
                if (this.options.WornSteps.TryGetValue((input.Model.Index, step), out double worn))
                    input.Factor[step] = worn;
            }
        }
        apparatus = type.Apparatus.Select(item => new ApparatusSim(item)).ToArray();
        meters = type.Meters.Select(meter => new MeterSim(meter)).ToArray();
        // Inputs whose supply is not DC load the AC test source and the AC meters.
        acInputs = inputs.Where(input => input.Model.Supply != SupplyKind.DC).ToArray();
        acMeters = meters.Count(meter => meter.Model.Kind == MeterKind.AC);
        // Without an alarm block both arrays are empty; IsLatched and IsCondition then report
        // every bit as clear, while SetAlarmCondition expects a dword index below this length.
        int dwords = type.Alarms?.Dwords ?? 0;
        alarmConditions = new uint[dwords];
        alarmLatched = new uint[dwords];
        mode = this.options.InitialMode;
        // The default rated power is the sum of AC input nominals in kW, so it can be computed
        // here only because inputs is already filled.
        sourceSettings = GeneratorSettings.For(
            this.options.SourceProfile, DefaultRatedPowerKw, null, null, null);
        // The default profile stands for the plain network: no generator model exists, and meters
        // use GridValues built from rated voltage and frequency.
        generator = sourceSettings.Profile == default
            ? null : new GeneratorModel(sourceSettings, random);
        dcSettings = this.options.DcSource ?? new DcSourceSettings();
        // The Nominal DC profile has no model; DC meters then show the nominal voltage with noise
        // and a current derived from power.
        dcModel = dcSettings.Profile == DcSourceProfile.Nominal
            ? null : new DcSourceModel(dcSettings, random);
        // FilterWrite vets the address range of a client write before it lands, and OnWritten
        // reacts to the words once they are in the bank.
        Bank.WriteFilter = FilterWrite;
        Bank.Written += OnWritten;
        InitializeRegisters();
    }

    public DeviceModel Device { get; }
    public RegisterBank Bank { get; }
    public ModbusServer Server { get; }
    public int Port => Server.Port;

    public uint Ide
    {
        // The project identity is the 32-bit value in registers 0 and 1; Math.Min keeps the read
        // inside banks shorter than two registers.
        get { lock (sync) return ModuleIdentity.ReadIde(Bank.ReadRange(0, Math.Min(2, type.RegisterCount)), type.ByteOrder); }
    }

    public uint Serial
    {
        get
        {
            lock (sync)
            {
                // Types without a serial descriptor report 0.
                var serial = type.Serial;
                if (serial is null) return 0;
                // Reads from register 0 through the last serial register, because ReadSerial
                // receives the range from address 0 and locates the serial by its descriptor.
                int count = Math.Min(type.RegisterCount, serial.Address + serial.Width);
                return ModuleIdentity.ReadSerial(Bank.ReadRange(0, count), serial, type.ByteOrder) ?? 0U;
            }
        }
    }

    /// <summary>
    /// Registers change under the lock, while the log line is written after it is released.
    /// </summary>
    public void SetIdentity(uint ide, uint serial)
    {
        lock (sync) WriteIdentity(ide, serial);
        // The serial is formatted through the descriptor when one exists, otherwise as an
        // invariant-culture decimal.
        string serialText = type.Serial?.Format(serial)
            ?? serial.ToString(CultureInfo.InvariantCulture);
        Write($"Идентичность: проект {ModuleIdentity.FormatIde(ide)}, заводской номер {serialText}.");
    }

    private void WriteIdentity(uint ide, uint serial)
    {
        // Registers 0 and 1 hold the identity as a 32-bit value split into high and low words in
        // the device byte order.
        if (type.RegisterCount >= 2)
        {
            var (high, low) = RegisterCodec.FromUInt32(ide, type.ByteOrder);
            Bank[0] = high;
            Bank[1] = low;
        }
        var descriptor = type.Serial;
        // A serial without a descriptor or one that would run past the bank leaves the registers
        // as they are.
        if (descriptor is null || descriptor.Address + descriptor.Width > type.RegisterCount)
            return;
        // A 16-bit serial saturates instead of wrapping: 70000 is stored as 65535.
        if (descriptor.Type == RegisterType.U16)
            Bank[descriptor.Address] = (ushort)Math.Min(serial, ushort.MaxValue);
        else
        {
            var (high, low) = RegisterCodec.FromUInt32(serial, type.ByteOrder);
            Bank[descriptor.Address] = high;
            Bank[descriptor.Address + 1] = low;
        }
    }

    /// <summary>
    /// Смещение счетчика времени оборудования от общего времени стенда. Задается до запуска,
    /// чтобы в одном прогоне были видны и переполнение счетчика, и время после него.
    /// </summary>
    public TimeSpan ClockCounterShift { get; set; }

    /// <summary>
    /// Publishes the equipment time counter as whole units of UnitMinutes since the bench started,
    /// moved by ClockCounterShift.
    /// </summary>
    private void WriteClockCounter()
    {
        var clockDescriptor = type.Clock;
        if (clockDescriptor is null || clockDescriptor.Address + clockDescriptor.Width > type.RegisterCount)
            return;
        // Integer division truncates: with UnitMinutes 1 and 90.5 minutes of model time plus
        // shift, the counter shows 90.
        uint units = (uint)((clock + ClockCounterShift).Ticks
            / TimeSpan.FromMinutes(clockDescriptor.UnitMinutes).Ticks);
        // The ushort cast keeps the low 16 bits of units, so a shift close to 65536 units lets one
        // run show the counter rolling over.
        if (clockDescriptor.Type == RegisterType.U16)
            Bank[clockDescriptor.Address] = (ushort)units;
        else
        {
            var (high, low) = RegisterCodec.FromUInt32(units, type.ByteOrder);
            Bank[clockDescriptor.Address] = high;
            Bank[clockDescriptor.Address + 1] = low;
        }
    }

    /// <summary>Номинальная мощность вводов переменного тока, кВт (не меньше 1).</summary>
    public double DefaultRatedPowerKw =>
        Math.Max(1, inputs.Where(input => input.Model.Supply != SupplyKind.DC)
            .Sum(input => input.Model.NominalPowerW) / 1000.0);

    /// <summary>Текущие параметры тестового источника — для панели средства проверки.</summary>
    public GeneratorSettings Source
    {
        // The getter shares the lock with SetSource so it never sees half-replaced settings.
        get { lock (sync) return sourceSettings; }
    }

    /// <summary>
    /// Переключить тестовый источник. Модель мгновенных значений и окно средних
    /// измерителей пересобираются — иначе старые выборки тянулись бы в новый режим.
    /// </summary>
    public void SetSource(GeneratorSettings settings)
    {
        // Settings are replaced, the model rebuilt, meter averages and the last sample cleared,
        // and the source sampled once at dt 0, all under the lock, before the meters are
        // republished.
        ArgumentNullException.ThrowIfNull(settings);
        lock (sync)
        {
            sourceSettings = settings;
            // The default profile removes the generator; meters then lose Instant through
            // ResetAverage and PublishMeters falls back to GridValues.
            generator = settings.Profile == default
                ? null : new GeneratorModel(settings, random);
            foreach (var meter in meters) meter.ResetAverage();
            sourceSample = null;
            // A zero-length step fills Instant and Average so the very next PublishMeters already
            // shows source values.
            if (generator is not null) StepSource(0);
            PublishMeters();
        }
        // The log line names the profile, rated values, droop and the optional trip threshold, or
        // just the plain network.
        Write(settings.Profile != default
            ? $"Источник: {GeneratorSettings.Caption(settings.Profile)}, {settings.RatedPowerKw:0.#} кВт, " +
              $"{settings.RatedVoltageV:0.#} В, {settings.RatedFrequencyHz:0.#} Гц, статизм {settings.DroopPercent:0.##} %" +
              (settings.TripStepPercent is { } trip ? $", отключение при скачке больше {trip:0.#} %." : ".")
            : "Источник: сеть.");
    }

    /// <summary>Тестовый источник постоянного тока.</summary>
    public DcSourceSettings DcSource
    {
        get { lock (sync) return dcSettings; }
    }

    /// <summary>
    /// Переключить источник постоянного тока. Модель источника пересобирается:
    /// старое состояние и разряд иначе тянулись бы в новый режим.
    /// </summary>
    public void SetDcSource(DcSourceSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (sync)
        {
            dcSettings = settings;
            // Same pattern as SetSource: Nominal drops the model, any other profile gets a fresh
            // one, and a zero-length step fills dcSample before republishing.
            dcModel = settings.Profile == DcSourceProfile.Nominal
                ? null : new DcSourceModel(settings, random);
            dcSample = null;
            if (dcModel is not null) StepDcSource(0);
            PublishMeters();
        }
        // The log suffix depends on the profile: nothing for Nominal, cells and capacity for
        // Battery, setpoint and current limits otherwise.
        string parameters = settings.Profile switch
        {
            DcSourceProfile.Nominal => ".",
            DcSourceProfile.Battery => $", {settings.CellCount} эл., ёмкость модели {settings.CapacityAh:0.##} А·ч.",
            _ => $", уставка {settings.SetpointV:0.##} В, I ном {settings.RatedCurrentA:0.#} А, ограничение {settings.CurrentLimitA:0.#} А.",
        };
        Write("Источник постоянного тока: " + DcSourceSettings.Caption(settings.Profile) + parameters);
    }

    /// <summary>Зарядить батарею модели источника постоянного тока.</summary>
    public void RechargeBattery()
    {
        lock (sync)
        {
            // Only a Battery model can be recharged; otherwise the method returns without logging.
            if (dcModel is null || dcSettings.Profile != DcSourceProfile.Battery) return;
            // After recharging, a zero-length step refreshes the sample so the DC meters show the
            // new state before the next Step.
            dcModel.Recharge();
            StepDcSource(0);
            PublishMeters();
        }
        Write("Батарея заряжена.");
    }

    /// <summary>Пустить отключившийся тестовый источник снова.</summary>
    public void RestartSource()
    {
        lock (sync)
        {
            // Returns without logging unless a generator exists and has tripped.
            if (generator is not { Tripped: true }) return;
            // The restarted source is sampled at once so the meters stop showing the tripped
            // zeros.
            generator.Restart();
            StepSource(0);
            PublishMeters();
        }
        Write("Источник пущен снова.");
    }

    public event Action<SimulatorLogEntry>? Log;

    /// <summary>
    /// Setting the mode writes its code immediately, so a client sees the change without waiting
    /// for the next Step.
    /// </summary>
    public ControlMode Mode
    {
        get { lock (sync) return mode; }
        set
        {
            lock (sync)
            {
                mode = value;
                PublishControlMode();
            }
            Write($"Режим управления: {StateTexts.ToText(value)}.");
        }
    }

    /// <summary>Линк стенда (имитация обрыва сети) — снимается разом и с общего порта.</summary>
    public bool LinkEnabled
    {
        // Not under the lock; the flag goes to the control server and, when present, the shared
        // server, so the simulated cable break cuts both ports.
        get => Server.LinkEnabled;
        set
        {
            Server.LinkEnabled = value;
            if (SharedServer is not null) SharedServer.LinkEnabled = value;
            Write(value ? "Связь восстановлена." : "Связь разорвана (имитация).");
        }
    }

    /// <summary>Отдельный порт общего клиента или null.</summary>
    public ModbusServer? SharedServer { get; private set; }

    /// <summary>
    /// Имитация занятого порта управления: пока порт занят, новые подключения к
    /// нему отвергаются, а занятость учитывается в счетчике подключений.
    /// </summary>
    public bool ControlOccupied
    {
        // The flag is stored even on types without ports; for those the setter stops there and
        // writes no log.
        get => controlOccupied;
        set
        {
            controlOccupied = value;
            if (type.Ports is null) return;
            // MaxClients 0 refuses new control connections and 1 allows a single one; clients
            // already connected are dropped when the port becomes occupied.
            Server.MaxClients = value ? 0 : 1;
            if (value) Server.DropClients();
            // The occupied slot counts as a connection, so with no real clients and the port
            // occupied the control counter shows 1.
            UpdateConnectionCounters();
            Write(value
                ? "Порт управления занят другим клиентом (имитация)."
                : "Порт управления свободен.");
        }
    }

    /// <summary>
    /// Открыть общий TCP-порт: до восьми подключений, запись в маски ступеней
    /// через него отклоняется.
    /// </summary>
    public void StartShared(System.Net.IPAddress address, int port)
    {
        // Nothing is started or logged when the type has no ports or a shared server already
        // exists.
        var shared = CreateShared();
        if (shared is null) return;
        shared.Start(address, port);
        SharedServer = shared;
        Write($"Общий порт запущен: {address}:{shared.Port} (до 8 подключений, без задания по маске).");
    }

    /// <summary>Общий порт — в памяти, для связки тестовых стендов под сессией.</summary>
    public void ListenShared(ModbusMemoryNetwork network, int port, string? host = null)
    {
        // Same as StartShared, but the server listens on the in-memory network instead of a TCP
        // address.
        var shared = CreateShared();
        if (shared is null) return;
        shared.Listen(network, port, host);
        SharedServer = shared;
        Write($"Общий порт в памяти: {(host is null ? "порт " : host + ":")}{port} (до 8 подключений, без задания по маске).");
    }

    /// <summary>
    /// Builds the shared server over the same bank as the control server, so both ports see one
    /// register image.
    /// </summary>
    private ModbusServer? CreateShared()
    {
        // Returns null when the type has no ports or a shared server already exists, so a second
        // start call does nothing.
        if (type.Ports is null || SharedServer is not null) return null;
        // Both the step masks and the hide masks are protected; OfType drops inputs that have no
        // hide mask.
        var masks = type.Inputs.SelectMany(input => new[] { input.Mask, input.HideMask }).OfType<InputMaskModel>()
            .Select(mask => new AddressRange(mask.Address, mask.RegisterCount)).ToArray();
        // Any write whose range overlaps one of these mask ranges is refused with
        // IllegalDataAddress, even if most of its registers lie outside the masks.
        var shared = new ModbusServer(Bank)
        {
            MaxClients = 8,
            LinkEnabled = Server.LinkEnabled, // имитация обрыва рвет оба порта
            // запись в маски ступеней через общий порт отклоняется
            WriteFilter = (start, count) => masks.Any(mask => mask.Overlaps(new AddressRange(start, count)))
                ? ModbusExceptionCode.IllegalDataAddress
                : null,
        };
        // регистр числа подключений следует за составом клиентов
        shared.ClientsChanged += UpdateConnectionCounters;
        // The caller starts the server before storing it in SharedServer, so the property stays
        // null if the start throws.
        return shared;
    }

    /// <summary>Число подключений по каждому порту модуля.</summary>
    private void UpdateConnectionCounters()
    {
        // Types without ports have no counter registers; each counter is written only when its
        // address lies inside the bank.
        var ports = type.Ports;
        if (ports is null) return;
        int control = Server.ClientCount + (controlOccupied ? 1 : 0);
        if (ports.Control.ConnectionsAddress < type.RegisterCount)
            Bank[ports.Control.ConnectionsAddress] = (ushort)control;
        if (ports.Shared.ConnectionsAddress < type.RegisterCount)
            Bank[ports.Shared.ConnectionsAddress] = (ushort)(SharedServer?.ClientCount ?? 0);
    }

    /// <summary>
    /// Prepare sets the unit id and the one-client limit before the server starts accepting
    /// connections.
    /// </summary>
    public void Start(System.Net.IPAddress address, int port, byte unitId)
    {
        Prepare(unitId);
        Server.Start(address, port);
        Write($"Сервер Modbus TCP запущен: {address}:{Server.Port}, Unit ID {unitId}.");
    }

    /// <summary>
    /// Запустить сервер в памяти: связка с другим тестовым стендом под сессией
    /// проверки без TCP-стека.
    /// </summary>
    public void Listen(ModbusMemoryNetwork network, int port, byte unitId, string? host = null)
    {
        // Same preparation as Start, then the server listens on the in-memory network.
        Prepare(unitId);
        Server.Listen(network, port, host);
        Write($"Сервер Modbus в памяти: {(host is null ? "порт " : host + ":")}{port}, Unit ID {unitId}.");
    }

    /// <summary>
    /// Only types with ports get the client limit and the connection-counter handler.
    /// </summary>
    private void Prepare(byte unitId)
    {
        // порт управления принимает одного клиента, следующие подключения отвергаются
        Bank.UnitId = unitId;
        if (type.Ports is not null)
        {
            Server.MaxClients = controlOccupied ? 0 : 1;
            Server.ClientsChanged += UpdateConnectionCounters;
        }
    }

    /// <summary>
    /// Фоновый шаг симулятора по реальному времени (или по часам <paramref name="clock"/>) — до остановки.
    /// </summary>
    public void StartTimer(TimeSpan interval, TimeProvider? clock = null)
    {
        // A timer that is already running makes this call a no-op; the default clock is the system
        // clock.
        clock ??= TimeProvider.System;
        if (timer is not null) return;
        timer = new CancellationTokenSource();
        var token = timer.Token;
        // Elapsed time is measured on the clock, so late ticks give longer steps, clamped to 1
        // s inside Step. Cancelling ends the loop through OperationCanceledException.
        timerTask = Task.Run(async () =>
        {
            // Each tick steps by the time measured since the previous tick: with a 100 ms interval
            // and a tick that arrives at 350 ms after one at 100 ms, Step receives 250 ms.
            using var periodic = new PeriodicTimer(interval, clock);
            var started = clock.GetTimestamp();
            var last = TimeSpan.Zero;
            try
            {
                while (await periodic.WaitForNextTickAsync(token).ConfigureAwait(false))
                {
                    var now = clock.GetElapsedTime(started);
                    Step(now - last);
                    last = now;
                }
            }
            catch (OperationCanceledException)
            {
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Cancels and awaits the timer loop, then clears it so StartTimer can run again; the nested
    /// finally blocks make sure the shared server stops even if stopping the control server throws.
    /// </summary>
    public async Task StopAsync()
    {
        try
        {
            timer?.Cancel();
            if (timerTask is not null) await timerTask.ConfigureAwait(false);
        }
        finally
        {
            timer?.Dispose();
            timer = null;
            timerTask = null;
            try { await Server.StopAsync().ConfigureAwait(false); }
            finally { if (SharedServer is not null) await SharedServer.StopAsync().ConfigureAwait(false); }
        }
    }

    /// <summary>
    /// Disposal does only what StopAsync does.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// A fault also switches the step off; clearing the fault later leaves it off until a mask or
    /// AUTO turns it on again.
    /// </summary>
    public void SetStepFault(int input, int step, StepState? fault)
    {
        lock (sync)
        {
            var sim = inputs[input];
            sim.Fault[step] = fault;
            if (fault is not null) sim.Actual[step] = false;
            PublishInputs();
        }
        // The log line is built outside the lock from the step's section title and step number.
        var model = inputs[input].Model;
        string section = model.SectionOf(step).Title;
        Write(fault is null
            ? $"{section}: ступень {model.StepNumber(step)} исправна."
            : $"{section}: ступень {model.StepNumber(step)} — {StateTexts.ToText(fault.Value)}.");
    }

    /// <summary>
    /// Raising a condition sets both the live and the latched bit; clearing it keeps the latched
    /// bit unless latch is false or the bit is an interlock of some apparatus.
    /// </summary>
    public void SetAlarmCondition(int dword, int bit, bool active, bool latch = true)
    {
        lock (sync)
        {
            // bit is expected in 0..31 within the given dword.
            uint mask = 1u << bit;
            if (active)
            {
                alarmConditions[dword] |= mask;
                alarmLatched[dword] |= mask;
            }
            else
            {
                alarmConditions[dword] &= ~mask;
                // без фиксации или для бита блокировки аппарата авария гаснет сразу
                if (!latch || apparatus.Any(item => item.Model.Interlocks.Any(
                        interlock => interlock.Bit.Dword == dword && interlock.Bit.Bit == bit)))
                    alarmLatched[dword] &= ~mask;
            }
            // Switch locks are recomputed first because StateCode, and with it which sections are
            // blocked, depends on latched alarms.
            UpdateSwitchLocks();
            PublishApparatus();
            PublishInputs(); // отказ ступени выводится из защит и блокировок
            PublishAlarms();
        }
    }

    /// <summary>Сброс аварий: команда с клиента или панель средства проверки.</summary>
    public void ResetAlarms()
    {
        // A reset copies the conditions into the latched bits, so an alarm whose condition is
        // still active stays set: conditions 0b0100 with latched 0b0110 gives 0b0100.
        lock (sync)
        {
            for (int dword = 0; dword < alarmLatched.Length; dword++)
                alarmLatched[dword] = alarmConditions[dword];
            UpdateSwitchLocks();
            PublishApparatus();
            PublishInputs();
            PublishAlarms();
        }
        Write("Аварии сброшены.");
    }

    public void SetMeterFrozen(int meter, bool frozen)
    {
        // A frozen AC meter is skipped by PublishMeters and its registers keep their last values;
        // DC meters are published before that check.
        lock (sync) meters[meter].Frozen = frozen;
    }

    /// <summary>
    /// Минимальный период обновления блоков измерителей: между обновлениями показания
    /// неизменны. 0 — обновление на каждом шаге симуляции.
    /// </summary>
    public TimeSpan MeterUpdatePeriod
    {
        get { lock (sync) return meterUpdatePeriod; }
        // Negative periods are stored as zero, meaning publish on every step.
        set { lock (sync) meterUpdatePeriod = value < TimeSpan.Zero ? TimeSpan.Zero : value; }
    }

    public void SetMeterDisconnected(int meter, bool disconnected)
    {
        // A DC meter has no disconnected flag of its own; its break is modelled as the voltmeter
        // and ammeter alarm conditions.
        var dc = meters[meter].Model.Dc;
        if (dc is not null)
        {
            // измеритель постоянного тока: обрыв выставляет аварии вольтметра и амперметров
            foreach (var alarm in dc.Ammeters.Prepend(dc.Voltmeter))
                SetAlarmCondition(alarm.Dword, alarm.Bit, disconnected, latch: true);
            return;
        }
        lock (sync) meters[meter].Disconnected = disconnected;
    }

    /// <summary>
    /// A forced code overrides StateCode; null removes it. Locks are recomputed because the forced
    /// state decides whether the sections stay powered.
    /// </summary>
    public void SetForcedCode(int item, ushort? code)
    {
        lock (sync)
        {
            apparatus[item].Forced = code;
            UpdateSwitchLocks();
            PublishApparatus();
            PublishInputs();
        }
    }

    /// <summary>
    /// Only apparatus of the Breaker view get the Locked status, and UpdateSwitchLocks then blocks
    /// their sections because the status is not Normal.
    /// </summary>
    public bool BreakersLocked
    {
        get { lock (sync) return breakersLocked; }
        set
        {
            lock (sync)
            {
                breakersLocked = value;
                UpdateSwitchLocks();
                PublishApparatus();
                PublishInputs();
            }
            Write(value ? "Общая блокировка автоматов включена." : "Общая блокировка автоматов снята.");
        }
    }

    /// <summary>
    /// Sets the position at once and drops any pending command, so a closing or opening in progress
    /// never completes.
    /// </summary>
    public void SetClosed(int item, bool closed)
    {
        lock (sync)
        {
            var sim = apparatus[item];
            sim.Closed = closed;
            sim.Target = null;
            UpdateSwitchLocks();
            PublishApparatus();
            PublishInputs();
        }
        // The log uses the position text of the apparatus view.
        Write($"{apparatus[item].Model.Name}: {LowerFirst(ApparatusViews.PositionText(apparatus[item].Model.View, closed ? ApparatusPosition.On : ApparatusPosition.Off))} на месте.");
    }

    /// <summary>
    /// Earthing is modelled as the latched alarm bit of the earthing interlock; apparatus without
    /// one are left unchanged and nothing is logged.
    /// </summary>
    public void SetEarthed(int item, bool earthed)
    {
        var interlock = apparatus[item].Model.Earthing;
        if (interlock is null) return;
        SetAlarmCondition(interlock.Bit.Dword, interlock.Bit.Bit, earthed, latch: true);
        Write($"{apparatus[item].Model.Name}: заземление " + (earthed ? "включено" : "отключено") + ".");
    }

    /// <summary>
    /// value indexes model.Values; only code-type values are published from ValueCodes.
    /// </summary>
    public void SetValueCode(int item, int value, ushort code)
    {
        lock (sync)
        {
            apparatus[item].ValueCodes[value] = code;
            PublishApparatus();
        }
    }

    /// <summary>
    /// Decodes the parameter from a fresh copy of the whole bank, so the value reflects the latest
    /// client or bench write.
    /// </summary>
    public double? ParameterValue(int parameter)
    {
        lock (sync) return type.Parameters[parameter].Read(Bank.ReadRange(0, type.RegisterCount), type.ByteOrder);
    }

    /// <summary>Записать параметр на месте; false — значение не помещается в регистры.</summary>
    public bool SetParameter(int parameter, double value)
    {
        // Encoding happens outside the lock; an ArgumentException means the value does not fit and
        // leaves the registers untouched.
        var model = type.Parameters[parameter];
        ushort[] words;
        try
        {
            words = model.Encode(value, type.ByteOrder);
        }
        catch (ArgumentException)
        {
            return false;
        }
        lock (sync)
        {
            // All words of the parameter are written under one lock so Step never publishes a
            // half-written value.
            for (int i = 0; i < words.Length; i++) Bank[model.Address + i] = words[i];
        }
        // Code parameters and parameters without a unit are logged without a unit suffix.
        Write($"Параметр «{model.Name}» = {model.Format(value, null)}" +
            $"{(model.IsCode || model.Unit.Length == 0 ? string.Empty : " " + model.Unit)} (на месте).");
        return true;
    }

    public void SetExternalLoad(int input, double kw)
    {
        // Negative loads become zero. This load counts toward the AUTO regulation and the
        // published source-load register, not toward the power the input draws in OnPower.
        lock (sync) inputs[input].ExternalKw = Math.Max(0, kw);
    }

    /// <summary>
    /// Builds a snapshot under the lock; arrays are copied with collection expressions, so later
    /// steps do not change a state already returned.
    /// </summary>
    public SimulatorState GetState()
    {
        lock (sync)
        {
            return new SimulatorState(
                mode,
                inputs.Select(input =>
                {
                    string name = input.Model.Name;
                    // Each step's state follows StepStateOf, so hidden, faulted and blocked steps
                    // show as such instead of on or off.
                    StepState[] states = [.. input.Actual.Select((_, index) => StepStateOf(input, index))];
                    bool[] faults = [.. input.Fault.Select(fault => fault.HasValue)];
                    IReadOnlyList<long> nominals = input.Model.StepNominals;
                    // The reported total load is the external load plus the filtered measured
                    // power.
                    return new SimInputState(name, states, faults, nominals, input.MeasuredKw, input.MeasuredKvar,
                        input.Model.Auto is not null, IsAuto(input), input.ExternalKw,
                        input.ExternalKw + input.MeasuredKw,
                        input.Model.Auto is { } auto ? ActiveSetpoint(auto) ?? 0 : 0,
                        input.Model.Auto is { } auto2 ? Hysteresis(auto2) : 0,
                        input.Model.Auto?.Setpoints.Count ?? 0, input.Model.Auto is { } auto3 ? ActiveNumber(auto3) : 0);
                }).ToArray(),
                apparatus.Select(item =>
                {
                    // The code is the one PublishApparatus writes, including forced codes and
                    // transitional states.
                    ushort code = StateCode(item);
                    string name = item.Model.Name;
                    string place = item.Model.PlaceText;
                    ushort stateCode = code;
                    EnumValueModel? state = item.Model.StateEnum.Find(code);
                    bool closed = item.Closed;
                    var forced = item.Forced;
                    InterlockModel? earthing = item.Model.Earthing;
                    // earthed is null for apparatus without an earthing interlock, otherwise
                    // whether its bit is latched.
                    bool? earthed = earthing is null ? null : IsLatched(earthing.Bit);
                    return new SimApparatusState(name, place, stateCode, state, closed, forced, earthed,
                        item.RemainS, item.CurrentA, item.ManualRun, [.. item.ValueCodes])
                    {
                        FromLoadedNetwork = item.FromLoadedNetwork,
                        PowerKw = item.PowerKw,
                    };
                }).ToArray(),
                meters.Select(meter => new SimMeterState(meter.Model.Name, meter.FilteredKw, meter.FilteredKvar,
                    meter.Disconnected, meter.VoltageV, meter.CurrentA)
                {
                    Frozen = meter.Frozen,
                    Counter = meter.Model.HasRefresh ? meter.Counter : null,
                }).ToArray(),
                [.. alarmLatched], [.. alarmConditions], lastHeartbeat, HeartbeatLost(),
                Server.ClientCount, Server.LinkEnabled, breakersLocked,
                SourceState(),
                dcModel is null ? null : new SimDcSourceState(dcSettings, dcSample?.TrueV ?? dcSettings.SetpointV,
                    dcSample?.TrueA ?? 0, dcSample?.Limited ?? false,
                    dcSettings.Profile == DcSourceProfile.Battery ? dcModel.Charge : null));
        }
    }

    /// <summary>
    /// Reports the last source sample; without one, because there is no generator or it has not
    /// been stepped, rated values are shown with no trip.
    /// </summary>
    private SimSourceState SourceState()
    {
        // The load on the source is computed from the AC inputs even when no generator model
        // exists.
        double loadKw = SourceLoad().Kw;
        var sample = sourceSample;
        if (sample is not null)
            return new SimSourceState(sourceSettings, sample.Tripped, generator?.TripReason,
                sample.ULine, sample.F, sample.ThdU, loadKw);
        return new SimSourceState(sourceSettings, false, null, sourceSettings.RatedVoltageV,
            sourceSettings.RatedFrequencyHz, sourceSettings.ThdPercent, loadKw);
    }

    /// <summary>Один шаг симуляции; шаг времени для моделей ограничен одной секундой.</summary>
    public void Step(TimeSpan elapsed)
    {
        // Models step by at most one second while the clock advances by the full elapsed time:
        // elapsed 3 s moves the clock 3 s but steps fans, meters and sources by 1 s. A negative
        // elapsed gives dt 0.
        double dt = Math.Clamp(elapsed.TotalSeconds, 0, 1);
        lock (sync)
        {
            clock += elapsed;
            // The time counter is written before anything else, from the already advanced clock.
            WriteClockCounter();
            var events = new List<string>();
            // Switch apparatus only: pending commands complete once the clock reaches TargetAt.
            foreach (var item in apparatus.Where(item => ApparatusViews.IsSwitch(item.Model.View)))
            {
                var model = item.Model;
                if (item.Target is { } target && clock >= item.TargetAt)
                {
                    item.Closed = target;
                    item.Target = null;
                    events.Add($"{model.Name}: {LowerFirst(ApparatusViews.PositionText(model.View, target ? ApparatusPosition.On : ApparatusPosition.Off))}.");
                }
                // защита отключает аппарат, если у него нет состояния «включен, защита»
                if (item.Closed && item.Target is null && !TripsKeepOn(model) && model.Alarms.Any(IsLatched))
                {
                    item.Closed = false;
                    events.Add($"{model.Name}: {LowerFirst(ApparatusViews.PositionText(model.View, ApparatusPosition.Off))} защитой.");
                }
            }
            // Locks are recomputed after switching, so steps fed through a switch that just opened
            // are blocked before masks and AUTO run.
            UpdateSwitchLocks();
            foreach (var input in inputs)
            {
                // Hidden steps are read from the hide mask before the pending mask is applied, so
                // a hidden step cannot be switched on in the same step.
                UpdateHidden(input);
                // A mask accepted by OnWritten waits for StepResponseDelay on the model clock; a
                // rejected mask is dropped and only logged.
                if (input.PendingMask is { } mask && clock >= input.PendingAt)
                {
                    if (ApplyMask(input, mask) is { } rejected) events.Add(rejected);
                    input.PendingMask = null;
                }
                if (IsAuto(input)) RunAutoLoad(input);
            }
            // Fans follow the step states set above.
            foreach (var fan in apparatus.Where(item => item.Model.View == ApparatusView.Fan))
                StepFan(fan, dt);
            // Meters step before the test source because GeneratorValues reads each meter's FastKw
            // and FastKvar.
            foreach (var meter in meters) StepMeter(meter, dt);
            if (dcModel is not null) StepDcSource(dt);
            if (generator is not null)
            {
                // The trip is logged only on the transition from running to tripped.
                bool wasTripped = generator.Tripped;
                StepSource(dt);
                if (!wasTripped && generator.Tripped)
                    events.Add("Источник отключился: " + generator.TripReason + ".");
            }
            // Measured input power approaches the on-step power with the same lag factor as the
            // meters.
            double alpha = Alpha(dt);
            foreach (var input in inputs)
            {
                var (kw, kvar) = OnPower(input);
                input.MeasuredKw = Follow(input.MeasuredKw, kw, alpha);
                input.MeasuredKvar = Follow(input.MeasuredKvar, kvar, alpha);
            }
            // Here the log entries are written while the lock is still held, before the registers
            // are republished.
            foreach (string text in events) Write(text);
            PublishInputs();
            PublishApparatus();
            PublishMeters();
            PublishAlarms();
            PublishControlMode();
        }
    }

    /// <summary>Применить принятую маску ступеней; null — применена, иначе текст отказа.</summary>
    private static string? ApplyMask(InputSim input, uint[] mask)
    {
        // Starts from the current states; only steps without fault, block or hiding take the mask
        // value, the others keep their state.
        var model = input.Model;
        var next = (bool[])input.Actual.Clone();
        for (int step = 0; step < model.StepCount; step++)
        {
            if (input.Fault[step] is null && !input.Blocked[step] && !input.Hidden[step])
            {
                int bit = model.StepBits[step];
                // StepBits maps a step to its mask bit: bit 37 is word 37 / 32 = 1, bit 37 % 32 =
                // 5.
                next[step] = (mask[bit / 32] & (1u << (bit % 32))) != 0;
            }
        }
        bool HasKind(LoadKind kind) =>
            Enumerable.Range(0, model.StepCount).Any(index => next[index] && model.StepKinds[index] == kind);
        // The whole mask is refused when it would leave inductive and capacitive steps on
        // together; no step changes in that case.
        if (HasKind(LoadKind.Inductive) && HasKind(LoadKind.Capacitive))
            return model.Name + ": маска отклонена — одновременно включились бы индуктивные и ёмкостные ступени.";
        for (int step = 0; step < model.StepCount; step++)
        {
            // Counters count each on-to-off transition of a step.
            if (input.Actual[step] && !next[step]) input.Counters[step]++;
            input.Actual[step] = next[step];
        }
        return null;
    }

    /// <summary>
    /// First-order approach by the fraction alpha, snapping to the target within 0.001: from 0
    /// toward 10 with alpha 0.25 the values are 2.5, 4.375 and so on.
    /// </summary>
    private static double Follow(double current, double target, double alpha)
    {
        double next = current + (target - current) * alpha;
        return Math.Abs(next - target) < 0.001 ? target : next;
    }

    /// <summary>Режим АВТО: раз в секунду одна активная ступень добавляется или снимается к уставке.</summary>
    private void RunAutoLoad(InputSim input)
    {
        // Called only when IsAuto holds, which guarantees the AUTO model exists.
        var auto = input.Model.Auto!;
        // Acts at most once per second of model clock.
        if (clock < input.NextAutoAction) return;
        input.NextAutoAction = clock + TimeSpan.FromSeconds(1);
        double setpoint = ActiveSetpoint(auto) ?? 0;
        double hysteresisKw = Hysteresis(auto);
        // The regulated load is the external load plus the power of steps that are on, without the
        // measurement lag.
        double loadKw = input.ExternalKw + OnPower(input).Kw;
        // Example: setpoint 50 kW, hysteresis 5 kW, load 40 kW gives deficit 10 > 5, so one off
        // step with power nearest 10 kW is switched on.
        double deficit = setpoint - loadKw;
        var power = input.Model.StepActiveW;
        int[] active = Enumerable.Range(0, input.Model.StepCount)
            .Where(index => input.Model.StepKinds[index] == LoadKind.Active).ToArray();
        // Only Active-kind steps are used; between the two hysteresis bounds nothing changes.
        if (deficit > hysteresisKw)
        {
            // Candidates are off steps that are not faulted, blocked or hidden; ties keep the
            // lowest index because OrderBy is stable.
            int? pick = active
                .Where(index => !input.Actual[index] && input.Fault[index] is null
                    && !input.Blocked[index] && !input.Hidden[index])
                .OrderBy(index => Math.Abs(power[index] / 1000.0 - deficit))
                .Cast<int?>().FirstOrDefault();
            if (pick is { } step) input.Actual[step] = true;
        }
        else if (-deficit > hysteresisKw)
        {
            // Example: load 58 kW against 50 kW gives excess 8 kW, so an on step of at most 13 kW
            // whose power is nearest 8 kW is switched off.
            double excess = -deficit;
            int? pick = active
                .Where(index => input.Actual[index] && power[index] / 1000.0 <= excess + hysteresisKw)
                .OrderBy(index => Math.Abs(power[index] / 1000.0 - excess))
                .Cast<int?>().FirstOrDefault();
            // Switching off by AUTO also counts in the step's counter.
            if (pick is { } step)
            {
                input.Actual[step] = false;
                input.Counters[step]++;
            }
        }
    }

    /// <summary>Включена ли хотя бы одна активная ступень в секциях вентилятора.</summary>
    private bool LoadOn(ApparatusSim fan) => fan.Model.Sections.Any(section =>
        section.Kind == LoadKind.Active
        && inputs[section.Input.Index].Actual.Skip(section.FirstStep).Take(section.StepCount).Any(on => on));

    /// <summary>
    /// Fan state machine: Stop goes to WaitOpen on demand, WaitOpen goes to Run after FanOpenDelay
    /// or back to Stop when demand ends, Run goes to Cool when demand ends, and Cool counts down
    /// the purge time, returning to Run on new demand.
    /// </summary>
    private void StepFan(ApparatusSim fan, double dt)
    {
        // Demand is an active step on in the fan's sections or a manual start command.
        bool demand = LoadOn(fan) || fan.ManualRun;
        switch (fan.Phase)
        {
            case FanPhase.Stop:
                if (demand)
                {
                    fan.Phase = FanPhase.WaitOpen;
                    fan.PhaseSince = clock;
                }
                break;
            case FanPhase.WaitOpen:
                if (!demand)
                    fan.Phase = FanPhase.Stop;
                else if (clock - fan.PhaseSince >= options.FanOpenDelay)
                {
                    fan.Phase = FanPhase.Run;
                    // The start current is drawn once on entering Run, between 2.3 and 2.6 times
                    // nominal: 12 A nominal with NextDouble 0.5 gives 12 × 2.45 = 29.4 A.
                    fan.StartCurrentA = NominalCurrent(fan) * (2.3 + random.NextDouble() * 0.3);
                }
                break;
            case FanPhase.Run:
                if (!demand)
                {
                    fan.Phase = FanPhase.Cool;
                    // The purge time comes from the fan's PurgeTime setting, at least 1 s.
                    fan.RemainS = PurgeTime(fan);
                }
                break;
            case FanPhase.Cool:
                // The countdown uses the clamped dt, so one call removes at most one second.
                fan.RemainS -= dt;
                if (demand)
                    fan.Phase = FanPhase.Run;
                else if (fan.RemainS <= 0)
                {
                    fan.Phase = FanPhase.Stop;
                    fan.RemainS = 0;
                }
                break;
        }
        // A forced code decides by its state's position; otherwise the fan runs in Run and during
        // the Cool purge.
        bool running = fan.Forced is { } forced
            ? fan.Model.StateEnum.Find(forced)?.Position == ApparatusPosition.On
            : fan.Phase is FanPhase.Run or FanPhase.Cool;
        // медленный дрейф тока вокруг номинала
        fan.DriftLeftS -= dt;
        // Every 20 to 60 s a new drift target within ±1.5 % is chosen.
        if (fan.DriftLeftS <= 0)
        {
            fan.DriftTarget = (random.NextDouble() * 2 - 1) * 0.015;
            fan.DriftLeftS = 20 + random.NextDouble() * 40;
        }
        // The drift moves toward its target by dt / 10 of the gap per call; with drift 0.01 a 12 A
        // fan shows 12.12 A.
        fan.Drift += (fan.DriftTarget - fan.Drift) * Math.Min(1, dt / 10);
        fan.CurrentA = running ? NominalCurrent(fan) * (1 + fan.Drift) : 0;
    }

    /// <summary>Мощность измерителя: свой ввод постоянного тока или вводы переменного тока по кругу.</summary>
    private void StepMeter(MeterSim meter, double dt)
    {
        // A DC meter measures its own input; an AC meter takes the AC inputs whose position modulo
        // the AC meter count equals its Model.Index, so with five AC inputs and two AC meters
        // index 0 gets positions 0, 2, 4 and index 1 gets 1, 3.
        var dc = meter.Model.Dc;
        (double Kw, double Kvar)[] powers = dc is not null
            ? new[] { OnPower(inputs[dc.Input.Index]) }
            : acInputs.Where((_, position) => acMeters > 0 && position % acMeters == meter.Model.Index)
                .Select(input => OnPower(input)).ToArray();
        double kw = powers.Sum(item => item.Kw);
        double kvar = powers.Sum(item => item.Kvar);
        // Fast values are the instantaneous sums; the filtered ones lag behind them through Alpha.
        meter.FastKw = kw;
        meter.FastKvar = kvar;
        meter.FilteredKw = Follow(meter.FilteredKw, kw, Alpha(dt));
        meter.FilteredKvar = Follow(meter.FilteredKvar, kvar, Alpha(dt));
    }

    /// <summary>
    /// No configured lag gives alpha 1; a 2 s lag with dt 0.5 gives 0.25.
    /// </summary>
    private double Alpha(double dt) => options.MeasurementLag <= TimeSpan.Zero
        ? 1
        : Math.Min(1, dt / options.MeasurementLag.TotalSeconds);

    /// <summary>
    /// Called only when dcModel exists; the model receives the total conductance of the DC inputs
    /// and returns the sample PublishDcMeter reads.
    /// </summary>
    private void StepDcSource(double dt)
    {
        dcConductance = inputs.Where(input => input.Model.Supply == SupplyKind.DC)
            .Sum(input => Conductance(input));
        dcSample = dcModel!.Step(dt, dcConductance);
    }

    /// <summary>Проводимость нагрузки ввода постоянного тока: P / U².</summary>
    private double Conductance(InputSim input)
    {
        // The voltage is the input's first rated voltage, otherwise the nominal voltage of the DC
        // meter bound to it, otherwise 0, which gives zero conductance.
        double voltage = input.Model.RatedVoltages.Count > 0
            ? input.Model.RatedVoltages[0]
            : meters.FirstOrDefault(meter => meter.Model.Dc?.Input == input.Model)?.Model.Dc?.NominalVoltage ?? 0;
        // Example: 2 kW at 220 V gives 2000 / 48400 ≈ 0.041 S.
        return voltage > 0 ? OnPower(input).Kw * 1000 / (voltage * voltage) : 0;
    }

    /// <summary>Нагрузка вводов переменного тока на тестовый источник.</summary>
    private (double Kw, double Kvar) SourceLoad()
    {
        // Sums the on-step power of the AC inputs, including fans fed from the loaded network,
        // without measurement lag.
        double kw = 0, kvar = 0;
        foreach (var input in acInputs)
        {
            var (inputKw, inputKvar) = OnPower(input);
            kw += inputKw;
            kvar += inputKvar;
        }
        return (kw, kvar);
    }

    /// <summary>Один шаг тестового источника: мгновенные значения измерителей и секундные средние.</summary>
    private void StepSource(double dt)
    {
        // Called only when generator exists; the source sees the current AC load.
        var (kw, kvar) = SourceLoad();
        var sample = generator!.Step(dt, kw, kvar);
        sourceSample = sample;
        // Averages are flushed when the whole second of the clock changes: samples at 0.2, 0.5 and
        // 0.9 s are averaged when the sample at 1.1 s arrives.
        long second = (long)Math.Floor(clock.TotalSeconds);
        bool secondRolled = second != sourceSecond;
        sourceSecond = second;
        foreach (var meter in meters)
        {
            // измерители постоянного тока от тестового источника не зависят
            if (meter.Model.Dc is not null) continue;
            // The flush happens before the current sample is accumulated, so that sample opens the
            // new second.
            if (secondRolled) meter.FlushAverage();
            var values = GeneratorValues(meter, sample);
            meter.Instant = values;
            meter.Accumulate(values);
            // Until the first flush the first sample stands in for the average, so the meters
            // never publish an empty average.
            meter.Average ??= values;
        }
    }

    /// <summary>
    /// Мгновенные значения измерителя от тестового источника: напряжения и частота —
    /// из выборки источника, мощность пересчитывается по квадрату напряжения.
    /// </summary>
    private double[] GeneratorValues(MeterSim meter, SourceSample sample)
    {
        // The array is indexed by the Quantity values.
        var values = new double[PowerValues.Count];
        if (sample.Tripped)
        {
            // источник отключен: значения нулевые, коэффициент мощности 1
            values[(int)Quantity.PF] = 1;
            // A tripped source gives zero voltages, currents and powers with power factor 1.
            return values;
        }
        // Power scales with the square of the voltage ratio: 380 V against 400 V rated gives 0.95²
        // = 0.9025.
        double voltageScale = sample.ULine / sourceSettings.RatedVoltageV; // P ~ U^2
        // A disconnected meter shows no power or current but still shows the source voltages and
        // frequency.
        int connected = meter.Disconnected ? 0 : 1;
        double kw = meter.FastKw * connected * voltageScale * voltageScale * (1 + Noise(0.5));
        // The reactive part gets an extra 2 % of the active power on top of the steps' own
        // reactive power.
        double kvar = (meter.FastKvar + meter.FastKw * 0.02) * connected * voltageScale * voltageScale * (1 + Noise(0.5));
        double bigS = Math.Sqrt(kw * kw + kvar * kvar);
        // Three-phase current from apparent power: 100 kVA at 400 V gives 100000 / (√3 × 400) ≈
        // 144.3 A; line voltages of 1 V or less give 0.
        double currentA = sample.ULine > 1 ? bigS * 1000 / (Math.Sqrt(3) * sample.ULine) : 0;
        values[(int)Quantity.Ua] = sample.Ua;
        values[(int)Quantity.Ub] = sample.Ub;
        values[(int)Quantity.Uc] = sample.Uc;
        values[(int)Quantity.Uab] = sample.Uab;
        values[(int)Quantity.Ubc] = sample.Ubc;
        values[(int)Quantity.Uca] = sample.Uca;
        values[(int)Quantity.Ia] = currentA * (1 + Noise(1));
        values[(int)Quantity.Ib] = currentA * (1 + Noise(1));
        values[(int)Quantity.Ic] = currentA * (1 + Noise(1));
        values[(int)Quantity.P] = kw;
        values[(int)Quantity.Q] = kvar;
        values[(int)Quantity.S] = bigS;
        values[(int)Quantity.F] = sample.F;
        values[(int)Quantity.PF] = bigS > 0.001 ? kw / bigS : 1;
        // Distortion values use the source's per-phase voltage THD and the rated power for the
        // light-load threshold.
        WriteThd(values, sample.ThdUa, sample.ThdUb, sample.ThdUc, kw, kvar, sourceSettings.RatedPowerKw);
        return values;
    }

    /// <summary>
    /// Коэффициенты искажений: по напряжению — как заданы; производные от них по фазам
    /// зависят от характера нагрузки и обнуляются при нагрузке ниже 1 % номинала.
    /// </summary>
    private void WriteThd(double[] values, double thdUa, double thdUb, double thdUc,
        double kw, double kvar, double ratedKw)
    {
        // Current distortion is derived from voltage distortion times a load-dependent factor.
        values[(int)Quantity.ThdUa] = thdUa;
        values[(int)Quantity.ThdUb] = thdUb;
        values[(int)Quantity.ThdUc] = thdUc;
        double power = Math.Sqrt(kw * kw + kvar * kvar);
        // Below 1 % of the rated power, at least 1 kW, the load counts as light: with 100 kW rated
        // an apparent power under 1 kVA gives zero current THD.
        bool loaded = power >= 0.01 * Math.Max(1, ratedKw);
        // Inductive load lowers the factor by up to 0.4 and capacitive load raises it by up to
        // 0.8: pure 10 kvar gives 0.6, −10 kvar gives 1.8, pure active power gives 1.
        double factor = loaded ? 1 - 0.4 * Math.Max(0, kvar) / power
            + 0.8 * Math.Max(0, -kvar) / power : 0;
        // Noise can push the value below zero, so it is floored at 0.
        values[(int)Quantity.ThdIa] = Math.Max(0, thdUa * factor * (1 + Noise(2)));
        values[(int)Quantity.ThdIb] = Math.Max(0, thdUb * factor * (1 + Noise(2)));
        values[(int)Quantity.ThdIc] = Math.Max(0, thdUc * factor * (1 + Noise(2)));
    }

    /// <summary>
    /// Refuses the whole write if any address in it falls in a non-writable register; addresses
    /// covered by no descriptor pass.
    /// </summary>
    private ModbusExceptionCode? FilterWrite(int start, int count)
    {
        for (int address = start; address < start + count; address++)
        {
            var descriptor = RegisterAt(address);
            if (descriptor is not null && !descriptor.Writable)
                return ModbusExceptionCode.IllegalDataAddress;
        }
        return null;
    }

    /// <summary>
    /// Handles the effects of a client write in a fixed order: parameter logs, heartbeat, alarm
    /// reset, step masks, apparatus commands, AUTO switch, load setpoint. Log entries are collected
    /// under the lock and written after it is released.
    /// </summary>
    private void OnWritten(int start, ushort[] values)
    {
        var events = new List<string>();
        lock (sync)
        {
            // end is the last written address; every check below tests overlap of [start, end]
            // with a register range.
            int end = start + values.Length - 1;
            foreach (var parameter in type.Parameters)
            {
                // Each parameter overlapping the write is logged with its decoded value; a
                // parameter that decodes to null is not logged.
                if (parameter.Address <= end && parameter.Address + parameter.Width - 1 >= start
                    && parameter.Read(Bank.ReadRange(0, type.RegisterCount), type.ByteOrder) is { } value)
                    events.Add($"Параметр «{parameter.Name}» = {parameter.Format(value)}" +
                        (parameter.IsCode || parameter.Unit.Length == 0 ? "." : $" {parameter.Unit}."));
            }
            // The heartbeat counts only when its register receives the expected value; the time is
            // wall clock, not model clock.
            var heartbeat = type.Heartbeat;
            if (heartbeat is not null && heartbeat.Address >= start && heartbeat.Address <= end
                && values[heartbeat.Address - start] == heartbeat.Value)
                lastHeartbeat = DateTimeOffset.Now;
            // The reset command copies conditions into latched bits, like ResetAlarms, but
            // publishes only the alarm registers.
            var alarmReset = type.AlarmReset;
            if (alarmReset is not null && alarmReset.Address >= start && alarmReset.Address <= end
                && values[alarmReset.Address - start] == alarmReset.Value)
            {
                for (int dword = 0; dword < alarmLatched.Length; dword++)
                    alarmLatched[dword] = alarmConditions[dword];
                PublishAlarms();
                events.Add("Получена команда сброса аварий.");
            }
            foreach (var input in inputs)
            {
                var model = input.Model;
                var mask = model.Mask;
                // Skips inputs whose mask range does not overlap the write.
                if (end < mask.Address || start > mask.End) continue;
                // The whole mask is decoded from the bank, so a write covering part of it is
                // combined with the words already there.
                uint[] values2 = StepMask.Decode(Bank.ReadRange(mask.Address, mask.RegisterCount), mask, type.ByteOrder);
                // Outside remote modes the mask is only logged as ignored; the written words
                // remain in the bank.
                if (!StateTexts.IsRemote(mode))
                {
                    events.Add($"{model.Name}: маска проигнорирована — {StateTexts.ToText(mode)}.");
                    continue;
                }
                // In AUTO the regulation sets the steps, so a client mask is ignored.
                if (IsAuto(input))
                {
                    events.Add($"{model.Name}: маска проигнорирована — включён режим АВТО.");
                    continue;
                }
                // служебный бит команды: без него маска не принимается, сам бит в регистре гасится
                if (mask.CommandBitIndex is { } command)
                {
                    // Without the command bit the mask is ignored; with it the bit is cleared both
                    // in the decoded value and in the mask registers.
                    if (!StepMask.IsSet(values2, command))
                    {
                        events.Add($"{model.Name}: маска без служебного бита команды проигнорирована.");
                        continue;
                    }
                    values2[command / 32] &= ~(1u << (command % 32));
                    ushort[] encoded = StepMask.Encode(values2, mask, type.ByteOrder);
                    for (int i = 0; i < encoded.Length; i++) Bank[mask.Address + i] = encoded[i];
                }
                // A new mask before the delay expires replaces the pending one.
                input.PendingMask = values2;
                input.PendingAt = clock + options.StepResponseDelay;
                // The log shows the mask as 16-bit words for word-unit masks and as 32-bit values
                // otherwise.
                string raw = mask.Unit == MaskUnit.Word
                    ? string.Join(" ", StepMask.Encode(values2, mask, type.ByteOrder).Select(word => $"0x{word:X4}"))
                    : string.Join(" ", values2.Select(value => $"0x{value:X8}"));
                events.Add($"{model.Name}: принята маска {raw}.");
            }
            foreach (var item in apparatus)
            {
                var command = item.Model.Command;
                if (command is null) continue;
                // The command range is inclusive: Address through Address + Length − 1.
                int commandEnd = command.Address + command.Length - 1;
                if (end < command.Address || start > commandEnd) continue;
                var words = Bank.ReadRange(command.Address, command.Length);
                // The whole command range is compared with the On words first and then with the
                // Off words; any other content is not a command and is not logged.
                var requested = command.On is not null && words.SequenceEqual(command.On) ? ApparatusCommand.On
                    : words.SequenceEqual(command.Off) ? ApparatusCommand.Off
                    : (ApparatusCommand?)null;
                // Fans take run and stop commands; other apparatus go through the state and
                // interlock checks of RequestSwitch.
                if (requested is { } value)
                    events.Add(item.Model.View == ApparatusView.Fan ? CommandFan(item, value) : RequestSwitch(item, value));
            }
            foreach (var input in inputs)
            {
                var auto = input.Model.Auto;
                // Reacts only when the write covers the AUTO on register of this input.
                if (auto is null || auto.On.Address < start || auto.On.Address > end) continue;
                double? word = Number(auto.On);
                // Any non-zero finite value means on; a non-finite value counts as off.
                bool on = word is not null and not 0;
                // The mode changes only between Remote and RemoteAuto. Any other mode stays as it
                // is.
                if (on && mode == ControlMode.Remote) mode = ControlMode.RemoteAuto;
                if (!on && mode == ControlMode.RemoteAuto) mode = ControlMode.Remote;
                PublishControlMode();
                events.Add($"{input.Model.Name}: режим АВТО {(on ? "включён" : "отключён")}.");
            }
            // задание нагрузки пересобирает маски ступеней вводов не в режиме АВТО
            if (type.LoadSetpoint is { } setpoint
                && setpoint.Address <= end && setpoint.Address + setpoint.Width - 1 >= start)
                events.Add(ApplyLoadSetpoint(setpoint));
        }
        foreach (string text in events) Write(text);
    }

    /// <summary>
    /// Задание нагрузки: активные исправные ступени вводов не в режиме АВТО набираются
    /// от мощных к слабым, пока помещаются в задание.
    /// </summary>
    private string ApplyLoadSetpoint(ParameterModel setpoint)
    {
        // A setpoint that does not decode to a finite number is reported and nothing changes.
        if (Number(setpoint) is not { } value)
            return $"Задание нагрузки «{setpoint.Name}» не число — не отработано.";
        // задание только с дистанционным управлением, если параметр того требует
        if (setpoint.Write == ParameterWrite.Remote && !StateTexts.IsRemote(mode))
            return $"Задание нагрузки проигнорировано — {StateTexts.ToText(mode)}.";
        // The target is in watts: a watt-unit value is used as is, any other unit is taken as
        // kilowatts and multiplied by 1000.
        double target = (setpoint.Unit == "Вт" ? value / 1000 : value) * 1000;
        double took = 0;
        // One target is shared by all inputs in order, so earlier inputs take their steps first
        // and later ones get what remains.
        foreach (var input in inputs)
        {
            // Inputs in AUTO get no new mask and keep their pending mask, if any.
            if (IsAuto(input)) continue; // в режиме АВТО набор ступеней ведет автомат
            var model = input.Model;
            var actual = new bool[model.StepCount];
            // Greedy fill from the largest active step down: a 35 kW target with steps of 20, 10,
            // 10 and 5 kW takes 20, 10 and 5, skipping the second 10.
            foreach (int step in Enumerable.Range(0, model.StepCount)
                .Where(step => model.StepKinds[step] == LoadKind.Active)
                .Where(step => input.Fault[step] is null && !input.Blocked[step] && !input.Hidden[step])
                .OrderByDescending(step => model.StepActiveW[step]))
            {
                // A step larger than the remaining target is skipped; the 1e-6 tolerance lets an
                // exact fit through despite rounding.
                if (model.StepActiveW[step] > target + 1e-6) continue;
                actual[step] = true;
                target -= model.StepActiveW[step];
                took += model.StepActiveW[step];
            }
            // The mask has one word per 32 bits of capacity; steps not chosen, including
            // non-active kinds, get 0 and switch off when the mask applies unless faulted, blocked
            // or hidden.
            uint[] mask = new uint[(model.Mask.Capacity + 31) / 32];
            for (int step = 0; step < actual.Length; step++)
            {
                if (actual[step])
                {
                    int bit = model.StepBits[step];
                    mask[bit / 32] |= 1u << (bit % 32);
                }
            }
            input.PendingMask = mask;
            // The mask waits for StepResponseDelay like a client mask.
            input.PendingAt = clock + options.StepResponseDelay;
        }
        string unit = setpoint.Unit.Length > 0 ? " " + setpoint.Unit : string.Empty;
        // The log gives the selected power in kW with one decimal.
        return $"Задание нагрузки {setpoint.Format(value)}{unit}: ступени на {TextFormat.Fixed(took / 1000, 1, null)} кВт.";
    }

    private void InitializeRegisters()
    {
        lock (sync)
        {
            // A device serial that fails to parse is written as 0.
            WriteIdentity(type.Ide,
                ModuleIdentity.TryParseSerial(Device.Serial, out uint serial) ? serial : 0);
            foreach (var meter in meters)
            {
                // схема подключения измерителя — 4LN3, если справочник ее знает
                var wiring = type.Codes.WiringCodes
                    .FirstOrDefault(pair => pair.Item1.Equals("4LN3", StringComparison.OrdinalIgnoreCase));
                // A missing pair leaves the default tuple whose first item is null, and the wiring
                // code falls back to 1.
                meter.WiringCode = wiring.Item1 is null ? (ushort)1 : wiring.Item2;
            }
            // First pass: code parameters get their first code or 0, numeric ones get 0 clamped
            // into their limits, so limits 5..50 give 5.
            foreach (var parameter in type.Parameters)
            {
                var (minimum, maximum) = parameter.Limits;
                double value = parameter.IsCode
                    ? parameter.Codes?.Values.FirstOrDefault()?.Code ?? 0
                    : Math.Clamp(0, minimum, maximum);
                // Values that do not fit their registers are dropped by SetInitial.
                SetInitial(parameter, value);
            }
            // Стартовые значения по назначению: время — 30 с, ток — 12 А;
            // проценты — нижняя или верхняя граница по обозначению параметра.
            foreach (var parameter in type.Parameters)
            {
                // Second pass by role overrides the first pass for purge time, nominal current and
                // named percent settings.
                if (parameter.Role == ParameterRole.PurgeTime)
                    SetInitial(parameter, 30);
                else if (parameter.Role == ParameterRole.NominalCurrent)
                    SetInitial(parameter, 12);
                else if (parameter.Role == ParameterRole.Setting && parameter.Unit == "%" &&
                    PercentBound(parameter.Name) is { } bound)
                    SetInitial(parameter, bound);
            }
            // AUTO inputs get setpoints, hysteresis, the active setpoint number and an external
            // load.
            foreach (var input in inputs.Where(input => input.Model.Auto is not null))
            {
                var auto = input.Model.Auto!;
                var model = input.Model;
                // уставки распределены равномерно по мощности ввода
                for (int index = 0; index < auto.Setpoints.Count; index++)
                    SetInitial(auto.Setpoints[index], Math.Max(1, Math.Round(
                        model.NominalPowerW / 1000.0 * (index + 1) / (auto.Setpoints.Count + 1))));
                if (auto.Hysteresis is not null)
                    SetInitial(auto.Hysteresis, Math.Max(1, model.StepActiveW.Where((_, step) =>
                        model.StepKinds[step] == LoadKind.Active).DefaultIfEmpty(1000).Min() / 1000L));
                // The register holds the setpoint number minus one, so 0 selects setpoint 1.
                if (auto.Active is not null) SetInitial(auto.Active, 0);
                // Example: a 100 kW input starts with 25 kW of external load.
                input.ExternalKw = model.NominalPowerW / 4000.0; // внешняя нагрузка — четверть номинала ввода
            }
            // Locks are computed before publishing so the first step states already show blocked
            // sections.
            UpdateSwitchLocks();
            if (generator is not null) StepSource(0); // регистры тестового источника до первого опроса
            if (dcModel is not null) StepDcSource(0); // то же для источника постоянного тока
            PublishControlMode();
            PublishInputs();
            PublishApparatus();
            PublishMeters();
            PublishAlarms();
        }
    }

    /// <summary>Естественная граница параметра уставки по его обозначению: нижний — 70 %, верхний — 130 % номинала.</summary>
    private static double? PercentBound(string name)
    {
        // Case-insensitive substring test; the lower-bound words are checked first, so a name
        // containing both gives 70.
        var lower = name.ToLowerInvariant();
        if (lower.Contains("нижн") || lower.Contains("мин")) return 70;
        if (lower.Contains("верхн") || lower.Contains("макс")) return 130;
        return null;
    }

    /// <summary>
    /// Writes a value only if it encodes; on ArgumentException the registers keep their previous
    /// contents.
    /// </summary>
    private void SetInitial(ParameterModel parameter, double value)
    {
        try
        {
            ushort[] words = parameter.Encode(value, type.ByteOrder);
            for (int i = 0; i < words.Length; i++) Bank[parameter.Address + i] = words[i];
        }
        catch (ArgumentException)
        {
            // значение не помещается в регистры — регистры не меняются
        }
    }

    /// <summary>Код состояния с заданными положением и статусом; last — последний из подходящих.</summary>
    private static ushort? CodeOf(EnumTypeModel states, ApparatusPosition position, ApparatusStatus status, bool last = false)
    {
        // Returns null when no value has this position and status.
        var matching = states.Values.Where(value => value.Position == position && value.Status == status).ToArray();
        if (matching.Length == 0) return null;
        // предпочтение — значениям без сокращенного текста
        var preferred = matching.Where(value => value.Short is null).ToArray();
        // Values without a short text are preferred; if none exist, any matching value is used,
        // and last picks the final one in table order.
        var pool = preferred.Length > 0 ? preferred : matching;
        return (last ? pool[^1] : pool[0]).Code;
    }

    /// <summary>Есть ли у аппарата состояние «включен, защита»: тогда защита его не отключает.</summary>
    private static bool TripsKeepOn(ApparatusModel model) => model.StateEnum.Values.Any(
        value => value.Position == ApparatusPosition.On && value.Status == ApparatusStatus.Alarm);

    /// <summary>
    /// Code priority: forced code, fan phase, pending command, latched alarm, then position with
    /// Locked or Normal status; 0xFFFF when the state table has no matching code.
    /// </summary>
    private ushort StateCode(ApparatusSim item)
    {
        if (item.Forced is { } forced) return forced;
        var model = item.Model;
        var states = model.StateEnum;
        if (model.View == ApparatusView.Fan)
        {
            // Fans map WaitOpen to switching on, Run to on, the Cool purge to on with Info status,
            // and Stop to off.
            ushort? fanCode = item.Phase switch
            {
                FanPhase.WaitOpen => CodeOf(states, ApparatusPosition.SwitchingOn, ApparatusStatus.Normal),
                FanPhase.Run => CodeOf(states, ApparatusPosition.On, ApparatusStatus.Normal),
                FanPhase.Cool => CodeOf(states, ApparatusPosition.On, ApparatusStatus.Info),
                _ => CodeOf(states, ApparatusPosition.Off, ApparatusStatus.Normal),
            };
            return fanCode ?? 0xFFFF;
        }
        if (item.Target is { } target)
        {
            // During closing the first switching-on code is shown until CheckUntil and the last
            // one after it: with a 5 s BreakerDelay, 0–2 s gives the first code and 2–5 s the
            // last.
            ushort? code = target
                ? CodeOf(states, ApparatusPosition.SwitchingOn, ApparatusStatus.Normal, clock >= item.CheckUntil)
                : CodeOf(states, ApparatusPosition.SwitchingOff, ApparatusStatus.Normal);
            return code ?? 0xFFFF;
        }
        var position = item.Closed ? ApparatusPosition.On : ApparatusPosition.Off;
        // A latched alarm shows the position with Alarm status, or an unknown-position alarm code
        // when the table has none.
        if (model.Alarms.Any(IsLatched))
        {
            var trip = CodeOf(states, position, ApparatusStatus.Alarm);
            return trip ?? CodeOf(states, ApparatusPosition.Unknown, ApparatusStatus.Alarm) ?? 0xFFFF;
        }
        // общая блокировка автоматов
        bool locked = breakersLocked && model.View == ApparatusView.Breaker;
        return CodeOf(states, position, locked ? ApparatusStatus.Locked : ApparatusStatus.Normal) ?? 0xFFFF;
    }

    /// <summary>
    /// Команда включения или отключения аппарата: принимается, если текущее состояние ее
    /// допускает и ни одна взведенная блокировка ее не запрещает; положение меняется
    /// через время срабатывания.
    /// </summary>
    private string RequestSwitch(ApparatusSim item, ApparatusCommand command)
    {
        // Accepts a command only when the current state's Command equals it and no latched
        // interlock forbids it; otherwise the rejection text is returned and nothing changes.
        var model = item.Model;
        bool closing = command == ApparatusCommand.On;
        string name = closing ? "включения" : "отключения";
        // An unknown state code gives no state, so every command is refused with the unknown-code
        // text.
        var state = model.StateEnum.Find(StateCode(item));
        if (state?.Command != command)
            return $"{model.Name}: команда {name} отклонена — {LowerFirst(state?.Text ?? "неизвестный код состояния")}.";
        if (model.Interlocks.FirstOrDefault(interlock => interlock.Forbids == command && IsLatched(interlock.Bit)) is { } interlock)
            return $"{model.Name}: команда {name} отклонена — {LowerFirst(interlock.Text)}.";
        item.Target = closing;
        // CheckUntil falls at 40 % of the breaker delay and drives the code change in StateCode;
        // TargetAt completes the command in Step.
        item.CheckUntil = clock + options.BreakerDelay * 0.4;
        item.TargetAt = clock + options.BreakerDelay;
        // Locks are recomputed at once because the switching state is not On with Normal status,
        // which blocks the sections while the command runs.
        UpdateSwitchLocks();
        PublishApparatus();
        PublishInputs();
        return $"{model.Name}: команда {name}.";
    }

    /// <summary>
    /// Вентилятор: пуск включает ручную работу; останов снимает ее и, если нагрузка не
    /// включена, сразу останавливает работающий вентилятор.
    /// </summary>
    private string CommandFan(ApparatusSim fan, ApparatusCommand command)
    {
        // A start only sets manual run; StepFan picks up the demand on the next step.
        if (command == ApparatusCommand.On)
        {
            fan.ManualRun = true;
            return $"{fan.Model.Name}: команда пуска.";
        }
        // A stop clears manual run; with no active load on, a running or purging fan goes straight
        // to Stop without finishing the purge.
        fan.ManualRun = false;
        bool loadOn = LoadOn(fan);
        bool dwelling = !loadOn && fan.Phase is FanPhase.Run or FanPhase.Cool;
        if (dwelling)
        {
            fan.Phase = FanPhase.Stop;
            fan.RemainS = 0;
        }
        return $"{fan.Model.Name}: команда останова" + (loadOn ? " — включена нагрузка, вентилятор продолжает работу" : string.Empty) + ".";
    }

    /// <summary>
    /// Recomputes all step blocks from scratch: every block is cleared, then every section behind a
    /// switch that is not closed is blocked.
    /// </summary>
    private void UpdateSwitchLocks()
    {
        foreach (var input in inputs) Array.Clear(input.Blocked);
        // Blocking also switches off any step that was on in the section and counts that in the
        // step's counter.
        void Block(IReadOnlyList<StepSectionModel> sections)
        {
            foreach (var section in sections)
            {
                var input = inputs[section.Input.Index];
                for (int step = section.FirstStep; step < section.FirstStep + section.StepCount; step++)
                {
                    input.Blocked[step] = true;
                    if (input.Actual[step])
                    {
                        input.Actual[step] = false;
                        input.Counters[step]++;
                    }
                }
            }
        }
        foreach (var item in apparatus.Where(item => ApparatusViews.IsSwitch(item.Model.View)))
        {
            var state = item.Model.StateEnum.Find(StateCode(item));
            // секции питаются только через включенный аппарат (кроме выключателя — без аварии)
            bool closed = item.Model.View == ApparatusView.Kso
                ? state?.Position == ApparatusPosition.On
                : state?.Position == ApparatusPosition.On && state.Status == ApparatusStatus.Normal;
            if (!closed) Block(item.Model.Sections);
        }
    }

    /// <summary>
    /// Writes each apparatus state code and its value registers; roles other than remain, current
    /// and startCurrent are left untouched.
    /// </summary>
    private void PublishApparatus()
    {
        foreach (var item in apparatus)
        {
            var model = item.Model;
            ushort code = StateCode(item);
            Bank[model.StateAddress] = code;
            // The remaining time is shown only during the Cool purge of an unforced fan, rounded
            // up to whole seconds: 12.3 s shows as 13.
            bool cooling = item.Forced is null && item.Phase == FanPhase.Cool;
            for (int index = 0; index < model.Values.Count; index++)
            {
                var value = model.Values[index];
                if (value.IsCode)
                    Bank[value.Address] = item.ValueCodes[index];
                else switch (value.Role)
                {
                    case "remain":
                        WriteValue(value, cooling ? Math.Max(0, Math.Ceiling(item.RemainS)) : 0);
                        break;
                    case "current":
                        WriteValue(value, item.CurrentA);
                        break;
                    case "startCurrent":
                        WriteValue(value, item.StartCurrentA);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Bits beyond the alarm arrays read as not latched.
    /// </summary>
    private bool IsLatched(AlarmBitModel bit) => bit.Dword < alarmLatched.Length
        && (alarmLatched[bit.Dword] & (1u << bit.Bit)) != 0;

    /// <summary>
    /// Priority: hidden, then fault, then blocked, then the actual on or off state.
    /// </summary>
    private static StepState StepStateOf(InputSim input, int index)
    {
        if (input.Hidden[index]) return StepState.Hidden;
        if (input.Fault[index] is { } fault) return fault;
        if (input.Blocked[index]) return StepState.Locked; // ступень блокирована положением аппарата
        return input.Actual[index] ? StepState.On : StepState.Off;
    }

    /// <summary>
    /// The hide mask is read from the bank on each step, so a client write to it takes effect at
    /// the next Step.
    /// </summary>
    private void UpdateHidden(InputSim input)
    {
        var hide = input.Model.HideMask;
        if (hide is null) return;
        uint[] values = StepMask.Decode(Bank.ReadRange(hide.Address, hide.RegisterCount), hide, type.ByteOrder);
        for (int step = 0; step < input.Model.StepCount; step++)
        {
            bool hidden = StepMask.IsSet(values, input.Model.StepBits[step]);
            // Hiding a step that is on switches it off and counts the transition.
            if (hidden && input.Actual[step])
            {
                input.Actual[step] = false;
                input.Counters[step]++;
            }
            input.Hidden[step] = hidden;
        }
    }

    private void PublishControlMode()
    {
        // The mode code comes from the type's code table.
        if (type.Codes.TryGetCode(mode, out ushort code)) Bank[type.ControlModeAddress] = code;
        // режим, не известный справочнику, — 0xFFFF
        else Bank[type.ControlModeAddress] = ushort.MaxValue;
    }

    /// <summary>
    /// Publishes step states, step counters and the measured load of AUTO inputs.
    /// </summary>
    private void PublishInputs()
    {
        foreach (var input in inputs)
        {
            var model = input.Model;
            for (int step = 0; step < model.StepCount; step++)
            {
                var state = StepStateOf(input, step);
                var slot = model.StepStates[step];
                // slot.Write merges the state code into the current register value, which leaves
                // room for slots sharing one register.
                Bank[slot.Address] = slot.Write(Bank[slot.Address],
                    type.Codes.TryGetCode(state, out ushort code) ? code : ushort.MaxValue);
                // Counters are written as 32-bit values only for steps that have a counter
                // address.
                if (model.StepCounterAddresses[step] is { } counter)
                    WriteU32(counter, input.Counters[step]);
            }
            var measured = model.Auto?.SourceLoad;
            // Rounded to the register's resolution: SetInitial leaves the register as it was for a value
            // that needs rounding.
            if (measured is not null)
                SetInitial(measured, Math.Round((input.ExternalKw + input.MeasuredKw) / measured.Scale) * measured.Scale);
        }
    }

    /// <summary>
    /// Publishes every meter: DC meters always, AC meters unless frozen or updated less than
    /// MeterUpdatePeriod ago.
    /// </summary>
    private void PublishMeters()
    {
        foreach (var meter in meters)
        {
            var model = meter.Model;
            var dc = model.Dc;
            if (dc is not null)
            {
                PublishDcMeter(meter, dc);
                continue;
            }
            if (meter.Frozen) continue;
            // измеритель обновляется не чаще периода обновления
            if (meterUpdatePeriod > TimeSpan.Zero
                && meter.LastUpdate is { } last && clock - last < meterUpdatePeriod)
                continue;
            meter.LastUpdate = clock;
            var meterType = model.Type;
            if (meterType.WiringOffset is { } voff)
                Bank[model.Address + voff] = meter.Disconnected ? (ushort)999 : meter.WiringCode;
            // The phase order code comes from the code table, with 1 when the table has none.
            if (meterType.PhaseOrderOffset is { } poff)
                Bank[model.Address + poff] = type.Codes.TryGetCode(
                    meter.Disconnected ? PhaseOrder.Disconnected : PhaseOrder.Abc, out ushort code) ? code : (ushort)1;
            PublishRefresh(meter);
            // с тестовым источником: основной блок и блок искажений — секундные средние,
            // быстрый блок — мгновенные значения
            if (generator is not null && meter.Instant is { } instant)
            {
                var averaged = meter.Average ?? instant;
                WriteBlock(model.Address, meterType.Sec1, averaged);
                if (meterType.Fast is { } fastBlock) WriteBlock(model.Address, fastBlock, instant);
                if (model.ThdAddress is { } thdAddress && meterType.Thd is { } thdBlock)
                    WriteBlock(thdAddress, thdBlock, averaged);
                continue;
            }
            // Without a source the Sec1 and THD blocks use filtered power and the fast block the
            // unfiltered power; a disconnected meter shows zero power but nominal voltages.
            double[] values = GridValues(
                meter.Disconnected ? 0 : meter.FilteredKw,
                meter.Disconnected ? 0 : meter.FilteredKvar);
            WriteBlock(model.Address, meterType.Sec1, values);
            if (meterType.Fast is { } fast)
                WriteBlock(model.Address, fast, GridValues(
                    meter.Disconnected ? 0 : meter.FastKw,
                    meter.Disconnected ? 0 : meter.FastKvar));
            if (model.ThdAddress is { } thdOffset && meterType.Thd is { } thdValues)
                WriteBlock(thdOffset, thdValues, values);
        }
    }

    /// <summary>Счетчик обновлений измерителя и число обновлений за секунду.</summary>
    private void PublishRefresh(MeterSim meter)
    {
        // Meters without a refresh register are skipped.
        if (meter.Model.RefreshAddress is not { } address) return;
        if (meter.Disconnected)
        {
            // отключенный измеритель: счетчики сбрасываются
            meter.Counter = 0;
            meter.UpdatesInSecond = 0;
            meter.PerSecond = 0;
        }
        else
        {
            // The counter wraps from 65535 to 0 through the ushort cast.
            meter.Counter = (ushort)(meter.Counter + 1);
            meter.UpdatesInSecond++;
            // The per-second count is taken over windows of at least one second of model clock;
            // the first window only starts counting. Updates every 0.25 s from 0 give 4 at 1.0 s.
            if (meter.SecondStart is not { } start || clock - start >= TimeSpan.FromSeconds(1))
            {
                if (meter.SecondStart is not null)
                    meter.PerSecond = (ushort)Math.Min(meter.UpdatesInSecond, ushort.MaxValue);
                meter.SecondStart = clock;
                meter.UpdatesInSecond = 0;
            }
        }
        Bank[address] = meter.Counter;
        if (meter.Model.RefreshPerSecondAddress is { } perSecond) Bank[perSecond] = meter.PerSecond;
    }

    /// <summary>Измеритель постоянного тока: напряжение, ток и мощность.</summary>
    private void PublishDcMeter(MeterSim meter, DcMeterModel dc)
    {
        double voltageV;
        double currentA;
        // With a DC source model the readings come from the sample; otherwise from nominal voltage
        // and filtered power.
        if (dcModel is not null && dcSample is { } sample)
        {
            // ток источника делится между вводами по их проводимости
            double conductance = Conductance(inputs[dc.Input.Index]);
            // Example: inputs of 0.04 S and 0.01 S sharing 50 A of meter current get 40 A and 10
            // A.
            double share = dcConductance > 0 ? conductance / dcConductance : 0;
            voltageV = sample.MeterV;
            currentA = Math.Max(0, sample.MeterA * share);
        }
        else
        {
            // без модели источника: номинальное напряжение, ток из мощности, P = U * I
            double nominal = dc.NominalVoltage;
            // Without a model: 2.2 kW at 220 V gives 2200 / 220 = 10 A.
            voltageV = nominal * (1 + Noise(1));
            double kw = meter.FilteredKw * (1 + Noise(1));
            currentA = voltageV > 0 ? Math.Max(0, kw) * 1000 / voltageV : 0;
        }
        // авария измерителя обнуляет его показание
        if (IsCondition(dc.Voltmeter)) voltageV = 0;
        if (dc.Ammeters.Any(IsCondition)) currentA = 0;
        meter.VoltageV = voltageV;
        meter.CurrentA = currentA;
        int address = meter.Model.Address;
        // Three 32-bit floats in a row: voltage at the meter address, current at +2, power in kW
        // at +4.
        WriteF32(address, (float)voltageV);
        WriteF32(address + 2, (float)currentA);
        WriteF32(address + 4, (float)(voltageV * currentA / 1000.0));
    }

    /// <summary>
    /// Bits beyond the condition array read as inactive.
    /// </summary>
    private bool IsCondition(AlarmBitModel bit) => bit.Dword < alarmConditions.Length
        && (alarmConditions[bit.Dword] & (1u << bit.Bit)) != 0;

    /// <summary>
    /// Значения измерителя от сети: номинальные напряжение и частота с шумом,
    /// ток и коэффициент мощности — из мощности.
    /// </summary>
    private double[] GridValues(double kw, double kvar)
    {
        // Builds meter values for the plain network from rated voltage and frequency with noise,
        // and current from the noisy power.
        var values = new double[PowerValues.Count];
        double fastKw = kw * (1 + Noise(1));
        // As with the source, 2 % of the active power is added to the reactive power.
        double fastKvar = (kvar + kw * 0.02) * (1 + Noise(1));
        double fastS = Math.Sqrt(fastKw * fastKw + fastKvar * fastKvar);
        double voltageV = sourceSettings.RatedVoltageV;
        double voltageNow = voltageV * (1 + Noise(1));
        // Example: 100 kVA at 400 V gives about 144 A before the per-phase noise.
        double currentA = fastS * 1000 / (Math.Sqrt(3) * voltageNow);
        foreach (var quantity in Enum.GetValues<Quantity>())
        {
            values[(int)quantity] = quantity switch
            {
                Quantity.Ua or Quantity.Ub or Quantity.Uc => voltageV / Math.Sqrt(3) * (1 + Noise(1)),
                Quantity.Uab or Quantity.Ubc or Quantity.Uca => voltageNow * (1 + Noise(0.5)),
                Quantity.Ia or Quantity.Ib or Quantity.Ic => currentA * (1 + Noise(2)),
                Quantity.P => fastKw,
                Quantity.Q => fastKvar,
                Quantity.S => fastS,
                Quantity.F => sourceSettings.RatedFrequencyHz * (1 + Noise(0.4)),
                Quantity.PF => fastS > 0.001 ? fastKw / fastS : 1,
                _ => 0,
            };
        }
        double thd = sourceSettings.ThdPercent;
        // Voltage THD gets ten times the base noise per phase; the light-load threshold uses the
        // AC nominal sum.
        WriteThd(values, thd * (1 + Noise(10)), thd * (1 + Noise(10)), thd * (1 + Noise(10)),
            fastKw, fastKvar, DefaultRatedPowerKw);
        return values;
    }

    /// <summary>
    /// Writes each value of a block scaled and encoded by the block's register type; types not
    /// listed are not written.
    /// </summary>
    private void WriteBlock(int baseAddress, MeterBlockModel block, double[] values)
    {
        foreach (var reg in block.Values)
        {
            double raw = values[(int)reg.Quantity] / reg.Scale;
            int offset = baseAddress + reg.Offset;
            switch (block.Type)
            {
                case RegisterType.U16:
                    // Integer types round and clamp into their range: 70000.4 in a U16 register
                    // becomes 65535.
                    Bank[offset] = (ushort)Math.Clamp(Math.Round(raw), 0, ushort.MaxValue);
                    break;
                case RegisterType.F32:
                    WriteF32(offset, (float)raw);
                    break;
                case RegisterType.I16:
                    // Signed 16-bit values are stored as their two's complement word: −5 becomes
                    // 0xFFFB.
                    Bank[offset] = (ushort)(short)Math.Clamp(Math.Round(raw), short.MinValue, short.MaxValue);
                    break;
                case RegisterType.U32:
                    WriteU32(offset, (uint)Math.Clamp(Math.Round(raw), 0, uint.MaxValue));
                    break;
                case RegisterType.I32:
                    WriteU32(offset, (uint)(int)Math.Clamp(Math.Round(raw), int.MinValue, int.MaxValue));
                    break;
            }
        }
    }

    private void PublishAlarms()
    {
        var block = type.Alarms;
        if (block is null) return;
        // Word-unit blocks take one register per dword holding its low 16 bits; other blocks take
        // two registers per dword.
        for (int dword = 0; dword < block.Dwords; dword++)
        {
            if (block.Unit == MaskUnit.Word)
                Bank[block.Address + dword] = (ushort)alarmLatched[dword];
            else
                WriteU32(block.Address + dword * 2, alarmLatched[dword]);
        }
    }

    private void WriteValue(ApparatusValueModel register, double value)
    {
        double raw = value / register.Scale;
        switch (register.Type)
        {
            case RegisterType.F32:
                WriteF32(register.Address, (float)raw);
                break;
            case RegisterType.U16:
                Bank[register.Address] = (ushort)Math.Clamp(Math.Round(raw), 0, ushort.MaxValue);
                break;
            case RegisterType.I16:
                Bank[register.Address] = (ushort)(short)Math.Clamp(Math.Round(raw), short.MinValue, short.MaxValue);
                break;
            // U32 and any other type not listed are written as an unsigned 32-bit value.
            default:
                WriteU32(register.Address, (uint)Math.Clamp(Math.Round(raw), 0, uint.MaxValue));
                break;
        }
    }

    /// <summary>
    /// Splits the value into high and low words in the device byte order and stores them at address
    /// and address + 1.
    /// </summary>
    private void WriteU32(int address, uint value)
    {
        var (high, low) = RegisterCodec.FromUInt32(value, type.ByteOrder);
        Bank[address] = high;
        Bank[address + 1] = low;
    }

    private void WriteF32(int address, float value)
    {
        var (high, low) = RegisterCodec.FromSingle(value, type.ByteOrder);
        Bank[address] = high;
        Bank[address + 1] = low;
    }

    /// <summary>
    /// Expects type.Registers ordered by address: the scan stops at the first descriptor starting
    /// past the address.
    /// </summary>
    private RegisterDescriptor? RegisterAt(int address)
    {
        foreach (var descriptor in type.Registers)
        {
            if (descriptor.Address > address) break;
            if (address <= descriptor.End) return descriptor;
        }
        return null;
    }

    private bool IsAuto(InputSim input)
    {
        var auto = input.Model.Auto;
        // AUTO needs the on register to be a non-zero finite number and a remote mode; leaving
        // remote mode stops AUTO without changing the register.
        return auto is not null && Number(auto.On) is { } on && on != 0 && StateTexts.IsRemote(mode);
    }

    private double? Number(ParameterModel parameter)
    {
        double raw = RegisterCodec.ReadNumber(
            Bank.ReadRange(parameter.Address, parameter.Width), 0, parameter.RegisterType, type.ByteOrder);
        // Non-finite values give null; codes are returned raw and numbers multiplied by the
        // parameter scale.
        return double.IsFinite(raw) ? parameter.IsCode ? raw : raw * parameter.Scale : null;
    }

    private double? ActiveSetpoint(AutoModel auto)
    {
        int active = ActiveNumber(auto);
        // An out-of-range active number gives null, which callers treat as a zero setpoint.
        return active >= 1 && active <= auto.Setpoints.Count ? Number(auto.Setpoints[active - 1]) : null;
    }

    /// <summary>Номер действующей уставки АВТО (регистр хранит номер − 1); без регистра — 1.</summary>
    private int ActiveNumber(AutoModel auto)
    {
        if (auto.Active is not { } active || Number(active) is not { } value) return 1;
        // The register holds the number minus one: a stored 2 selects setpoint 3.
        return (int)Math.Clamp(Math.Round(value) + 1, int.MinValue, int.MaxValue);
    }

    /// <summary>
    /// Задать номер действующей уставки АВТО по числу генераторов в параллели;
    /// номер ограничивается диапазоном 1..число уставок.
    /// </summary>
    public void SetAutoActiveNumber(int input, int number)
    {
        var auto = inputs[input].Model.Auto;
        if (auto is null || auto.Active is not { } active) return;
        // Example: 5 with three setpoints becomes 3.
        number = Math.Clamp(number, 1, auto.Setpoints.Count);
        // The register receives number − 1, matching ActiveNumber.
        lock (sync) SetInitial(active, number - 1);
        Write($"{inputs[input].Model.Name}: генераторов в параллели — {number}, действует уставка АВТО {number}.");
    }

    private double Hysteresis(AutoModel auto)
    {
        // Missing or non-finite hysteresis gives 1 kW, and any smaller configured value is raised
        // to 1.
        double minimum = 1;
        if (auto.Hysteresis is not { } hysteresis
            || Number(hysteresis) is not { } raw) return minimum;
        return Math.Max(minimum, raw);
    }

    private static string LowerFirst(string text) =>
        text.Length == 0 ? text : char.ToLowerInvariant(text[0]) + text[1..];

    private bool HeartbeatLost()
    {
        var heartbeat = type.Heartbeat;
        if (heartbeat is null) return false;
        // A heartbeat that has never arrived counts as lost.
        if (lastHeartbeat is null) return true;
        var elapsed = DateTimeOffset.Now - lastHeartbeat.Value;
        // потеря — нет слова жизни дольше трех периодов
        var limit = heartbeat.Period * 3;
        // Wall-clock time: with a 2 s period the heartbeat is lost after more than 6 s.
        return elapsed > limit;
    }

    private (double Kw, double Kvar) OnPower(InputSim input)
    {
        double kw = 0, kvar = 0;
        for (int step = 0; step < input.Actual.Length; step++)
        {
            if (input.Actual[step])
            {
                // Each step that is on adds its nominal active and reactive power scaled by its
                // load factor; the sums are in W and var, then turned into kW and kvar.
                kw += input.Model.StepActiveW[step] * input.Factor[step];
                kvar += input.Model.StepReactiveVar[step] * input.Factor[step];
            }
        }
        kw /= 1000;
        kvar /= 1000;
        // работающий вентилятор, питаемый от нагружаемой сети, добавляется к своему вводу
        foreach (var fan in apparatus)
        {
            // A fan counts only when fed from the loaded network and drawing current, and only on
            // the input of its first section.
            if (!fan.FromLoadedNetwork || fan.CurrentA <= 0) continue;
            if (fan.Model.Sections.FirstOrDefault()?.Input != input.Model) continue;
            kw += fan.PowerKw;
            // Example: a 1.5 kW fan adds 1.5 kW and 1.125 kvar.
            kvar += fan.PowerKw * FanReactiveRatio;
        }
        return (kw, kvar);
    }

    /// <summary>
    /// Питание вентилятора: от нагружаемой сети (тогда его мощность добавляется к нагрузке
    /// ввода первой секции) или от отдельной сети.
    /// </summary>
    public void SetFanSupply(int item, bool fromLoadedNetwork, double powerKw)
    {
        lock (sync)
        {
            var fan = apparatus[item];
            fan.FromLoadedNetwork = fromLoadedNetwork;
            // Non-finite power falls back to the default; finite power is kept within 0..1000 kW.
            fan.PowerKw = double.IsFinite(powerKw) ? Math.Clamp(powerKw, 0, 1000) : DefaultFanPowerKw;
            PublishApparatus();
        }
        Write($"{apparatus[item].Model.Name}: питание — {(fromLoadedNetwork ? "от нагружаемой сети" : "от отдельной сети")}, {apparatus[item].PowerKw:0.##} кВт.");
    }

    /// <summary>Номинальный ток вентилятора, А: уставка тока; без уставки — 12 А.</summary>
    private double NominalCurrent(ApparatusSim fan)
    {
        // A non-finite or non-positive current setting also falls back to 12 A.
        double current = fan.Model.Settings.FirstOrDefault(item => item.Role == ParameterRole.NominalCurrent)
            is { } currentParam ? Number(currentParam) ?? 12 : 12;
        return current > 0 ? current : 12;
    }

    /// <summary>Время обдува, с: уставка по роли; без уставки — 30 с.</summary>
    private double PurgeTime(ApparatusSim fan)
    {
        double seconds = fan.Model.Settings.FirstOrDefault(item => item.Role == ParameterRole.PurgeTime)
            is { } param ? Number(param) ?? 30 : 30;
        // The purge lasts at least 1 s.
        return Math.Max(1, seconds);
    }

    /// <summary>Относительный шум в пределах ±Noise·percentScale.</summary>
    private double Noise(double percentScale) => (random.NextDouble() * 2 - 1) * options.Noise * percentScale;

    /// <summary>
    /// Log handlers run synchronously on the calling thread with a wall-clock timestamp.
    /// </summary>
    private void Write(string text) => Log?.Invoke(new SimulatorLogEntry(DateTimeOffset.Now, text));

    // ---------------------------------------------------------------- модели

    private enum FanPhase { Stop, WaitOpen, Run, Cool }

    /// <summary>
    /// Per-step arrays, each StepCount long and indexed by step: actual state, fault, hiding,
    /// blocking, switch-off counter and load factor.
    /// </summary>
    private sealed class InputSim(LoadInputModel model)
    {
        public LoadInputModel Model { get; } = model;
        public bool[] Actual { get; } = new bool[model.StepCount];
        public StepState?[] Fault { get; } = new StepState?[model.StepCount];
        public bool[] Hidden { get; } = new bool[model.StepCount];
        public bool[] Blocked { get; } = new bool[model.StepCount];
        public uint[] Counters { get; } = new uint[model.StepCount];
        public double[] Factor { get; } = Enumerable.Repeat(1.0, model.StepCount).ToArray();
        /// <summary>
        /// The mask waiting for PendingAt; null when none is pending.
        /// </summary>
        public uint[]? PendingMask { get; set; }
        public TimeSpan PendingAt { get; set; }
        public double MeasuredKw { get; set; }
        public double MeasuredKvar { get; set; }
        public double ExternalKw { get; set; }
        public TimeSpan NextAutoAction { get; set; }
    }

    /// <summary>
    /// Apparatus start closed with the default fan power; one code per entry of Model.Values.
    /// </summary>
    private sealed class ApparatusSim
    {
        public ApparatusSim(ApparatusModel model)
        {
            Model = model;
            // аппарат по умолчанию включен
            Closed = true;
            PowerKw = DefaultFanPowerKw;
            // кодовые значения: для роли "voltage" — последнее значение справочника, иначе первое
            ValueCodes = model.Values.Select(value =>
            {
                // Values without an enum, or with an empty one, start with code 0.
                if (value.Enum is not { Values.Count: > 0 } states) return (ushort)0;
                var picked = value.Role == "voltage" ? states.Values[^1] : states.Values[0];
                return picked.Code;
            }).ToArray();
        }
        public ApparatusModel Model { get; }
        public ushort? Forced { get; set; }
        public bool Closed { get; set; }
        /// <summary>
        /// Pending command: true for closing, false for opening, null when none.
        /// </summary>
        public bool? Target { get; set; }
        public TimeSpan TargetAt { get; set; }
        /// <summary>
        /// End of the first part of the switching time, after which StateCode uses the last
        /// switching-on code.
        /// </summary>
        public TimeSpan CheckUntil { get; set; }
        public FanPhase Phase { get; set; }
        public TimeSpan PhaseSince { get; set; }
        public double RemainS { get; set; }
        public double CurrentA { get; set; }
        public double StartCurrentA { get; set; }
        public bool ManualRun { get; set; }
        public double Drift { get; set; }
        public double DriftTarget { get; set; }
        public double DriftLeftS { get; set; }
        public bool FromLoadedNetwork { get; set; }
        public double PowerKw { get; set; }
        public ushort[] ValueCodes { get; }
    }

    /// <summary>
    /// Keeps the second-average window of the test source as a running sum and sample count.
    /// </summary>
    private sealed class MeterSim(MeterModel model)
    {
        private readonly double[] sum = new double[PowerValues.Count];
        private int count;

        public MeterModel Model { get; } = model;
        public double FilteredKw { get; set; }
        public double FastKw { get; set; }
        public double FilteredKvar { get; set; }
        public double FastKvar { get; set; }
        public bool Disconnected { get; set; }
        /// <summary>
        /// Replaced by InitializeRegisters with the code found in the wiring table.
        /// </summary>
        public ushort WiringCode { get; set; } = 1;
        public bool Frozen { get; set; }
        public ushort Counter { get; set; }
        public ushort PerSecond { get; set; }
        public int UpdatesInSecond { get; set; }
        public TimeSpan? SecondStart { get; set; }
        /// <summary>Время последнего обновления блока — см. PlcSimulator.MeterUpdatePeriod.</summary>
        public TimeSpan? LastUpdate { get; set; }
        public double VoltageV { get; set; }
        public double CurrentA { get; set; }
        public double[]? Instant { get; set; }
        public double[]? Average { get; set; }

        /// <summary>
        /// Values are indexed by Quantity, the same length as sum.
        /// </summary>
        public void Accumulate(double[] values)
        {
            for (int i = 0; i < sum.Length; i++) sum[i] += values[i];
            count++;
        }

        public void FlushAverage()
        {
            // Without samples the previous Average is kept.
            if (count == 0) return;
            Average = sum.Select(value => value / count).ToArray();
            Array.Clear(sum);
            count = 0;
        }

        /// <summary>
        /// Clears the window and both published arrays, so PublishMeters falls back to GridValues
        /// until a new source sample arrives.
        /// </summary>
        public void ResetAverage()
        {
            Array.Clear(sum);
            count = 0;
            Instant = null;
            Average = null;
        }
    }
}
