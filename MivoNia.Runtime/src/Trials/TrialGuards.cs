/*
 * Decides whether a load trial must stop, and how the load should be dropped, based on measured
 * samples, link health and module control state. Sample takes a lock and sends each sample to the
 * battery, DC-source or alternating-current checks chosen from the passport. Each check keeps a
 * start time per condition in a field, with NaN meaning inactive, and raises a stop only once the
 * condition has lasted its configured duration. The abnormal-envelope check and the battery
 * sharp-drop check count consecutive polls instead. Links and Control are separate entry points
 * for device link loss and module mode or alarms.
 */
using System.Collections;
using MivoNia.Core;
using MivoNia.Core.Trials;
using Microsoft.Extensions.Logging;

namespace MivoNia.Runtime.Trials;

internal sealed class TrialGuards
{
    /// <summary>
    /// Loss threshold in percent of rated voltage that replaces the configured one for DC sources
    /// while the engine is starting.
    /// </summary>
    public const double StartLossPercent=10;

    /// <summary>
    /// Number of consecutive battery polls below the sharp-drop level needed before stopping.
    /// </summary>
    public const int SharpDropPolls=3;

    /// <summary>
    /// Number of consecutive polls outside the abnormal-operation envelope needed before stopping.
    /// </summary>
    public const int AbnormalPolls=2;

    /// <summary>
    /// Percent by which the loaded battery voltage must exceed the open-circuit voltage to suspect
    /// a connected charger.
    /// </summary>
    public const double ChargerMarginPercent=1;

    /// <summary>
    /// Seconds of discharge before the charger check starts, so early readings are not judged.
    /// </summary>
    public const double ChargerSkipS=30;

    private readonly GensetPassport passport;
    private readonly TrialInterruption interruption;
    private readonly NormEnvelope? abnormalVoltage;
    private readonly NormEnvelope? abnormalFrequency;
    private readonly CableLine? batteryLine;

    /// <summary>
    /// Consecutive-poll counters used by the battery sharp-drop check and by Abnormal; each is
    /// reset to 0 on a passing poll.
    /// </summary>
    private int sharpDropPolls;
    private int abnormalPolls;
    /// <summary>
    /// First time each device Id lost usable data; the entry is removed as soon as the device
    /// delivers data again.
    /// </summary>
    private readonly Dictionary<string,double> linkLostSince=new(StringComparer.Ordinal);
    private readonly object sampleSync=new();

    /// <summary>
    /// Start times of the voltage-loss, deviation and charger conditions; NaN means the condition
    /// is not currently active.
    /// </summary>
    private double voltageLossSince=double.NaN;
    private double deviationSince=double.NaN;
    private double chargerSince=double.NaN;

    public TrialGuards(GensetPassport passport,TrialInterruption interruption,NormSet norms)
    {
        this.passport=passport;
        this.interruption=interruption;
        abnormalVoltage=norms.Envelope(EnvelopeQuantity.Voltage,true);
        abnormalFrequency=norms.Envelope(EnvelopeQuantity.Frequency,true);
        // Line reduction is applied only for battery passports whose reduction line is valid;
        // otherwise AtBattery returns samples unchanged.
        batteryLine=passport.IsBattery && passport.ReductionLine is { IsValid: true }
            ? passport.ReductionLine
            : null;
    }

    /// <summary>
    /// DC passports drop load immediately on link loss, others use the fast unload.
    /// </summary>
    public TrialUnload LinkLossUnload=>passport.IsDirectCurrent
        ? TrialUnload.Immediate
        : TrialUnload.Fast;

    public TrialUnload AlarmUnload=>passport.IsBattery
        ? TrialUnload.Immediate
        : TrialUnload.Fast;

    public TrialStop? Sample(TrialSample sample,GuardSample context)
    {
        lock(sampleSync)
        {
            if(passport.IsBattery)
            {
                return Battery(sample,context);
            }
            // Only one check runs per sample, and all of them share the same timer fields.
            return passport.IsDcSource ? Direct(sample,context) : Alternating(sample,context);
        }
    }

    private TrialStop? Alternating(TrialSample sample,GuardSample context)
    {
        var now=sample.TimeS;
        // Line voltages that are NaN or infinite are dropped, so the checks below use only the
        // finite values.
        var lines=new[]{sample.Uab,sample.Ubc,sample.Uca}.Where(double.IsFinite).ToArray();
        var hasLines=lines.Length>0;
        var rated=passport.RatedVoltageV;
        var nominal=passport.RatedFrequencyHz;
        TrialStop? stop=null;

        if(hasLines)
        {
            // Loss means even the highest line voltage is under the threshold, e.g. rated 400 V at
            // 30 % gives 120 V, so a maximum of 100 V starts the timer.
            if(lines.Max()<rated*interruption.VoltageLossPercent/100.0)
            {
                if(double.IsNaN(voltageLossSince))
                {
                    voltageLossSince=now;
                }
                if(now-voltageLossSince>=interruption.VoltageLossS)
                {
                    stop=new TrialStop(
                        $"установка отключилась — напряжение ниже {Number(interruption.VoltageLossPercent)} % U ном дольше {Number(interruption.VoltageLossS)} с",
                        TrialUnload.Immediate,true);
                }
            }
            else
            {
                voltageLossSince=double.NaN;
            }
        }

        var frequency=sample.F;
        var finiteFrequency=double.IsFinite(frequency);
        // Deviation is either any line voltage outside the low/high band or a finite frequency
        // outside its band.
        if((hasLines
            &&(lines.Min()<rated*interruption.VoltageLowPercent/100.0
                ||lines.Max()>rated*interruption.VoltageHighPercent/100.0))
            ||(finiteFrequency
                &&(frequency<nominal*interruption.FrequencyLowPercent/100.0
                    ||frequency>nominal*interruption.FrequencyHighPercent/100.0)))
        {
            if(double.IsNaN(deviationSince))
            {
                deviationSince=now;
            }
            // A voltage-loss stop already chosen in this poll takes precedence over the deviation
            // stop.
            if(now-deviationSince>=interruption.DeviationS&&stop==null)
            {
                stop=new TrialStop(
                    $"напряжение или частота вне аварийных границ (U {Number(interruption.VoltageLowPercent)}…{Number(interruption.VoltageHighPercent)} %, f {Number(interruption.FrequencyLowPercent)}…{Number(interruption.FrequencyHighPercent)} %) дольше {Number(interruption.DeviationS)} с",
                    TrialUnload.Immediate,false);
            }
        }
        else if(hasLines||finiteFrequency)
        {
            deviationSince=double.NaN;
        }

        // The abnormal-envelope check, and its poll counter, only runs when no other stop was
        // raised.
        return stop??Abnormal(sample,context.SinceCommandS);
    }

    /// <summary>
    /// A sample is usable if it is a DC sample, or if it has at least one finite line voltage
    /// together with a finite frequency.
    /// </summary>
    public static bool IsUsable(TrialSample sample)
    {
        return sample.IsDirect
            ||((double.IsFinite(sample.Uab)||double.IsFinite(sample.Ubc)||double.IsFinite(sample.Uca))
                &&double.IsFinite(sample.F));
    }

    private TrialStop? Direct(TrialSample sample,GuardSample context)
    {
        var volts=sample.Udc;
        if(!double.IsFinite(volts))
        {
            // Non-finite DC voltage leaves all timers untouched.
            return null;
        }
        var now=sample.TimeS;
        var rated=passport.RatedVoltageV;
        // During engine start the loss threshold drops to 10 %, e.g. rated 220 V gives 22 V
        // instead of the configured percentage.
        var threshold=context.EngineStarting?StartLossPercent:interruption.VoltageLossPercent;
        TrialStop? stop=null;

        if(volts<rated*threshold/100.0)
        {
            if(double.IsNaN(voltageLossSince))
            {
                voltageLossSince=now;
            }
            if(now-voltageLossSince>=interruption.VoltageLossS)
            {
                stop=new TrialStop(
                    $"источник отключился — напряжение ниже {Number(threshold)} % U ном дольше {Number(interruption.VoltageLossS)} с",
                    TrialUnload.Immediate,true);
            }
        }
        else
        {
            voltageLossSince=double.NaN;
        }

        // While starting, only voltage loss is judged; the deviation timer is cleared and the
        // envelope check is skipped.
        if(context.EngineStarting)
        {
            deviationSince=double.NaN;
            return stop;
        }

        if(volts<rated*interruption.VoltageLowPercent/100.0
            ||volts>rated*interruption.VoltageHighPercent/100.0)
        {
            if(double.IsNaN(deviationSince))
            {
                deviationSince=now;
            }
            if(now-deviationSince>=interruption.DeviationS&&stop==null)
            {
                stop=new TrialStop(
                    $"напряжение вне аварийных границ (U {Number(interruption.VoltageLowPercent)}…{Number(interruption.VoltageHighPercent)} % U ном) " +
                        $"дольше {Number(interruption.DeviationS)} с",
                    TrialUnload.Immediate,false);
            }
        }
        else
        {
            deviationSince=double.NaN;
        }

        return stop??Abnormal(sample,context.SinceCommandS);
    }

    private TrialStop? Battery(TrialSample sample,GuardSample context)
    {
        // Outside a discharge, all battery timers and the sharp-drop counter are cleared, so a
        // later discharge starts fresh.
        if(!context.Discharging)
        {
            voltageLossSince=deviationSince=chargerSince=double.NaN;
            sharpDropPolls=0;
            return null;
        }

        // The voltage is first reduced across the configured cable line to the battery terminals.
        var volts=AtBattery(sample).Udc;
        if(!double.IsFinite(volts))
        {
            return null;
        }
        var now=sample.TimeS;
        var rated=passport.RatedVoltageV;
        var loss=rated*interruption.VoltageLossPercent/100.0;
        TrialStop? stop=null;

        if(volts<loss)
        {
            if(double.IsNaN(voltageLossSince))
            {
                voltageLossSince=now;
            }
            if(now-voltageLossSince>=interruption.VoltageLossS)
            {
                stop=new TrialStop(
                    $"батарея отключилась — напряжение ниже {Number(interruption.VoltageLossPercent)} % U ном дольше {Number(interruption.VoltageLossS)} с",
                    TrialUnload.Immediate,true);
            }
        }
        else
        {
            voltageLossSince=double.NaN;
        }

        // Sharp drop level is 90 % of end voltage, e.g. end 200 V gives 180 V. A poll counts only
        // if the voltage is below that level but not below the loss threshold, and the last-second
        // voltage is unknown or above end voltage. Any other poll resets the count.
        var sharp=passport.EndVoltageV*0.9;
        var below=!double.IsFinite(context.LastSecondV)||context.LastSecondV>passport.EndVoltageV;
        sharpDropPolls=volts<sharp&&volts>=loss&&below?sharpDropPolls+1:0;
        if(sharpDropPolls>=SharpDropPolls&&stop==null)
        {
            stop=new TrialStop(
                $"резкий провал напряжения до {Volts(volts)} В — ниже конечного {Volts(passport.EndVoltageV)} В больше чем " +
                    $"на {Number(StartLossPercent)} %",
                TrialUnload.Immediate,false,true);
        }

        // The charger is suspected after at least 30 s of discharge when the loaded voltage
        // exceeds the known positive open-circuit voltage by more than 1 %, e.g. 240 V gives 242.4
        // V.
        if(double.IsFinite(context.OpenCircuitV)
            &&context.OpenCircuitV>0
            &&context.DischargeS>=ChargerSkipS
            &&volts>context.OpenCircuitV*(1+ChargerMarginPercent/100.0))
        {
            if(double.IsNaN(chargerSince))
            {
                chargerSince=now;
            }
            if(now-chargerSince>=interruption.DeviationS&&stop==null)
            {
                stop=new TrialStop(
                    $"напряжение батареи под нагрузкой {Volts(volts)} В выше, чем без нагрузки перед разрядом ({Volts(context.OpenCircuitV)} В), " +
                        $"дольше {Number(interruption.DeviationS)} с — зарядное устройство не отключено?",
                    TrialUnload.Immediate,false);
            }
        }
        else
        {
            chargerSince=double.NaN;
        }

        // For batteries only the upper band is checked, and an over-voltage also points to a
        // connected charger.
        if(volts>rated*interruption.VoltageHighPercent/100.0)
        {
            if(double.IsNaN(deviationSince))
            {
                deviationSince=now;
            }
            if(now-deviationSince>=interruption.DeviationS&&stop==null)
            {
                stop=new TrialStop(
                    $"напряжение батареи выше {Number(interruption.VoltageHighPercent)} % U ном дольше {Number(interruption.DeviationS)} с — "+
                        "зарядное устройство не отключено?",
                    TrialUnload.Immediate,false);
            }
        }
        else
        {
            deviationSince=double.NaN;
        }

        return stop;
    }

    private TrialStop? Abnormal(TrialSample sample,double since)
    {
        // A negative time since the last load command is clamped to 0 before the envelope lookup.
        var stop=AbnormalOnce(sample,Math.Max(0,since));
        abnormalPolls=stop==null?0:abnormalPolls+1;
        // With AbnormalPolls at 2, the first failing poll returns null and the second consecutive
        // one returns the stop.
        return abnormalPolls<AbnormalPolls?null:stop;
    }

    private TrialStop? AbnormalOnce(TrialSample sample,double since)
    {
        if(passport.IsDcSource)
        {
            // A DC source is judged only on DC samples and only when a voltage envelope exists.
            if(abnormalVoltage is not { } dc||!sample.IsDirect)
            {
                return null;
            }
            var (high,low)=dc.At(since);
            // Bounds come from the envelope at the elapsed time; a 1e-9 tolerance keeps exact
            // boundary values inside.
            return sample.Udc<=high+1e-9&&sample.Udc>=low-1e-9
                ? null
                : new TrialStop($"напряжение {TrialText.Number(sample.Udc,2)} В — за пределами ненормальной работы ({Number(low)}…{Number(high)} В через {Number(since)} с после изменения нагрузки; {dc.Reference})",TrialUnload.Immediate,false);
        }
        var voltage=abnormalVoltage;
        if(voltage!=null)
        {
            var (high,low)=voltage.At(since);
            // The first phase, in order A, B, C, whose finite voltage is outside the band produces
            // the stop; frequency is then not checked.
            for(var phase=0;phase<3;phase++)
            {
                var rms=sample.PhaseVoltage(phase);
                if(double.IsFinite(rms)&&(rms>high+1e-9||rms<low-1e-9))
                {
                    return new TrialStop($"фазное напряжение {(char)('A'+phase)} {Number(rms)} В — за пределами ненормальной работы " +
                        $"({Number(low)}…{Number(high)} В через {Number(since)} с после изменения нагрузки; {voltage.Reference})",TrialUnload.Immediate,false);
                }
            }
        }
        if(abnormalFrequency is { } frequency&&double.IsFinite(sample.F))
        {
            var (h,l)=frequency.At(since);
            if(sample.F>h+1e-9||sample.F<l-1e-9)
            {
                return new TrialStop($"частота {Number(sample.F)} Гц — за пределами ненормальной работы ({Number(l)}…{Number(h)} Гц через {Number(since)} с после изменения нагрузки; {frequency.Reference})",TrialUnload.Immediate,false);
            }
        }
        return null;
    }

    public TrialSample AtBattery(TrialSample sample)
    {
        var line=batteryLine;
        // The sample is passed through TrialMath.ReduceToGenerator with the line's resistance and
        // reactance.
        return line==null
            ? sample
            :TrialMath.ReduceToGenerator(sample,line.ResistanceOhm,line.ReactanceOhm);
    }

    public TrialStop? Links(
        double now,
        IEnumerable<GuardLink> devices,
        double lastSampleS,
        bool counted=false,
        string? staleMeter=null)
    {
        // Returns on the first device whose data has been missing for at least LinkLossS; devices
        // after it are not processed on that call.
        foreach(var device in devices)
        {
            if(device.CanUseData)
            {
                linkLostSince.Remove(device.Id);
                continue;
            }
            if(!linkLostSince.TryGetValue(device.Id,out var since))
            {
                linkLostSince[device.Id]=since=now;
            }
            if(now-since>=interruption.LinkLossS)
            {
                return new TrialStop(
                    $"нет связи с устройством «{device.Name}» дольше {Number(interruption.LinkLossS)} с",
                    LinkLossUnload,false);
            }
        }

        // Separately, the whole group stops if no sample arrived within LinkLossS. The flag and
        // the meter name only change the message wording.
        return now-lastSampleS>=interruption.LinkLossS
            ?new TrialStop(
                $"нет {(counted ? "новых " : string.Empty)}измерений группы дольше {Number(interruption.LinkLossS)} с"+
                    (staleMeter==null ? string.Empty : " (измеритель «"+staleMeter+"» не обновляет показания)"),
                LinkLossUnload,false)
            :null;
    }

    public TrialStop? Control(IEnumerable<GuardMember> members)
    {
        // Checks run in order per member: observer mode applies even without data. Members without
        // data are then skipped. Next come the blocking alarm, AUTO mode and missing remote
        // control. The first member that matches decides the stop.
        foreach(var member in members)
        {
            if(member.Observer)
            {
                return new TrialStop($"модулем «{member.Name}» управляет другая программа (наблюдение)",TrialUnload.None,false);
            }
            if(!member.HasData)
            {
                continue;
            }
            var alarm=member.BlockingAlarm;
            if(alarm!=null)
            {
                return new TrialStop(alarm,AlarmUnload,false);
            }
            if(member.Auto)
            {
                return new TrialStop($"на модуле «{member.Name}» включён режим АВТО — нагрузкой управляет ПЛК",TrialUnload.None,false);
            }
            if(!member.Remote)
            {
                return new TrialStop($"блокировка управления — {(member.BlockReason ?? "нет дистанционного управления").TrimEnd('.')}",TrialUnload.Immediate,false);
            }
        }
        return null;
    }

    private static string Number(double value)
    {
        return TrialText.Number(value,1);
    }

    private static string Volts(double value)
    {
        return TextFormat.Fixed(value,2);
    }
}
