using System.Linq;
using MivoNia.Core;
using MivoNia.Core.Model;
using MivoNia.Runtime.Journal;

namespace MivoNia.Runtime.Devices;

/// <summary>
/// Immutable information about a meter's update counter over recent poll cycles.
/// </summary>
/// <param name="MeterId">Meter identifier.</param>
/// <param name="MeterName">Meter name.</param>
/// <param name="Counter">Last update counter value read from the device.</param>
/// <param name="PerSecond">
/// Counter steps per second over the last measurement window, or <see langword="null"/> before the window
/// has been measured.
/// </param>
/// <param name="PlcPerSecond">
/// Counter steps per second computed by the controller, or <see langword="null"/> when the device does not
/// provide it.
/// </param>
/// <param name="LongestGap">Longest interval without an update observed in the current and previous ten-minute windows.</param>
/// <param name="Episodes">Episodes registered since monitoring started.</param>
/// <param name="LastEpisode">Start time of the most recent episode, or <see langword="null"/> when none was registered.</param>
/// <param name="LastEpisodeDuration">
/// Length of the most recent episode, or <see langword="null"/> when the episode is still in progress or none was registered.
/// </param>
/// <param name="Stale">Whether the readings are currently not refreshing.</param>
public sealed record MeterRefreshInfo(
	string MeterId,
	string MeterName,
	ushort Counter,
	double? PerSecond,
	ushort? PlcPerSecond,
	TimeSpan LongestGap,
	int Episodes,
	DateTimeOffset? LastEpisode,
	TimeSpan? LastEpisodeDuration,
	bool Stale);

/// <summary>
/// A journal note produced by the update counter monitor.
/// </summary>
/// <param name="Level">Record level.</param>
/// <param name="Text">Record text.</param>
internal readonly record struct MeterRefreshNote(JournalLevel Level, string Text);

/// <summary>
/// Watches meter updates through their update counter and reports when readings stop refreshing for longer than the threshold.
/// </summary>
/// <remarks>
/// The monitor, not the data source, owns the picture: counter rates and gaps are measured across successful
/// reads, and a request that reads nothing leaves the picture unchanged.
/// </remarks>
internal sealed class MeterRefreshMonitor
{
	/// <summary>
	/// Minimum interval between aggregate journal notes about silent intervals and no-data outages.
	/// </summary>
	public static readonly TimeSpan ReportInterval = TimeSpan.FromMinutes( 10 );

	private readonly Track[] tracks;
	private readonly object sync = new();

	/// <summary>
	/// Creates the monitor for a device type. Meters without an update counter are not watched.
	/// </summary>
	/// <param name="type">Device type.</param>
	public MeterRefreshMonitor( DeviceTypeModel type )
	{
		// Meters without an update counter get no track and never produce notes.
		tracks = type.Meters.Where( meter => meter.HasRefresh ).Select( meter => new Track( meter ) ).ToArray();
	}

	/// <summary>
	/// Whether no meter of the device has an update counter.
	/// </summary>
	public bool IsEmpty => tracks.Length == 0;

	/// <summary>
	/// Observes a cycle of data.
	/// </summary>
	/// <param name="data">Data of the cycle.</param>
	/// <returns>Journal notes to register.</returns>
	public List<MeterRefreshNote> Observe( DeviceData data )
	{
		List<MeterRefreshNote> notes = [];
		if( tracks.Length == 0 )
			return notes;

		DateTimeOffset now = data.Snapshot.Timestamp;
		// Snapshot may read the tracks from another thread, so every change happens under the same
		// lock.
		lock( sync )
		{
			foreach( Track track in tracks )
			{
				// A meter that read nothing this cycle keeps its previous state, including
				// staleness and report timing.
				MeterRefresh? refresh = data.Meters[ track.Meter.Index ].Refresh;
				if( refresh != null )
					track.Observe( refresh, now, notes );
			}
		}

		return notes;
	}

	/// <summary>
	/// Snapshot of the meters' update counters.
	/// </summary>
	public IReadOnlyList<MeterRefreshInfo> Snapshot()
	{
		lock( sync )
			return tracks.Select( track => track.Info() ).ToArray();
	}

	/// <summary>
	/// Per-meter refresh tracking, held under the monitor's lock.
	/// </summary>
	private sealed class Track
	{
		private ushort counter;
		private ushort? plcPerSecond;
		private bool stale;

		// Current outage episode.
		private bool episodeReported;
		private DateTimeOffset episodeStart;

		// Repeat report limiting: at most one aggregated note per ten minutes per meter.
		private DateTimeOffset? lastReport;
		private int suppressed;
		private TimeSpan suppressedLongest;

		// Episodes since monitoring started.
		private int episodes;
		private DateTimeOffset? lastEpisode;
		private TimeSpan? lastEpisodeDuration;

		// Rate of counter steps measured over windows of at least one second.
		private DateTimeOffset rateStart = DateTimeOffset.MinValue;
		private int rateSteps;
		private double? perSecond;

		// Longest gap between refreshes in the last ten minutes, in two ten-minute windows.
		private DateTimeOffset gapWindowStart = DateTimeOffset.MinValue;
		private TimeSpan gapCurrent;
		private TimeSpan gapPrevious;

		/// <summary>
		/// Creates the track.
		/// </summary>
		/// <param name="meter">Meter with an update counter.</param>
		public Track( MeterModel meter )
		{
			Meter = meter;
		}

		/// <summary>
		/// Watched meter.
		/// </summary>
		public MeterModel Meter { get; }

		/// <summary>
		/// Observes a refresh.
		/// </summary>
		/// <param name="refresh">Update counter value.</param>
		/// <param name="now">Current time.</param>
		/// <param name="notes">Journal notes.</param>
		public void Observe( MeterRefresh refresh, DateTimeOffset now, List<MeterRefreshNote> notes )
		{
			// The counter and the controller's rate are overwritten on every successful read, even
			// without a new refresh.
			counter = refresh.Counter;
			plcPerSecond = refresh.PerSecond;
			Rate( refresh, now );

			// Only a fresh refresh with a known gap feeds the longest-gap windows.
			if( refresh.IsNew && refresh.Gap is TimeSpan gap )
				Gap( gap, now );

			if( !stale && refresh.IsStale )
			{
				// Readings start not refreshing.
				stale = true;
				episodes++;
				episodeStart = now;
				lastEpisode = now;
				lastEpisodeDuration = null;
				// The first episode is always reported because no note has been written yet. Later
				// episodes are reported only once ReportInterval has passed since the last note.
				// Otherwise they are counted in suppressed.
				episodeReported = lastReport is not DateTimeOffset previous || now - previous >= ReportInterval;
				if( episodeReported )
				{
					lastReport = now;
					notes.Add( new MeterRefreshNote( JournalLevel.Warning,
						$"Измеритель «{Meter.Name}» не обновляет показания дольше {MeterRefreshText.Threshold} с: ПЛК не получает новых данных " +
						"от прибора (связь ПЛК с прибором?). Показания в измерения не входят." ) );
				}
				else
					suppressed++;
			}
			else if( stale && refresh.IsChanged )
			{
				// The readings refresh again.
				stale = false;
				// Staleness is only flagged once the counter has been still for StaleAfter, so
				// that time is added back. For example, flagged at 12:00:00 and refreshed at
				// 12:00:30, the outage is 30 s plus StaleAfter. A longer gap reported by the
				// device replaces the estimate.
				TimeSpan outage = now - episodeStart + MeterRefresh.StaleAfter;
				TimeSpan duration = refresh.Gap is TimeSpan lastGap && lastGap > outage ? lastGap : outage;
				lastEpisodeDuration = duration;
				if( episodeReported )
					notes.Add( new MeterRefreshNote( JournalLevel.Info,
						$"Показания измерителя «{Meter.Name}» снова обновляются " +
						$"(не обновлялись {MeterRefreshText.Duration( duration )} с)." ) );
				else if( duration > suppressedLongest )
					suppressedLongest = duration;
			}

			// The summary goes out on the first cycle with data after ReportInterval. If the
			// meter's data is missing, it waits. lastReport is already set whenever suppressed is
			// above zero, because the first episode is always reported.
			if( suppressed > 0 && lastReport is DateTimeOffset last && now - last >= ReportInterval )
			{
				lastReport = now;
				notes.Add( new MeterRefreshNote( JournalLevel.Warning,
					$"Измеритель «{Meter.Name}» не обновлял показания {TextFormat.Count( suppressed, "раз", "раза", "раз" )} за " +
					$"{ReportInterval.TotalMinutes:0} мин" +
					(suppressedLongest > TimeSpan.Zero ? $", дольше всего {MeterRefreshText.Duration( suppressedLongest )} с" : string.Empty) +
					(stale ? "; сейчас показания не обновляются." : ".") ) );
				// The summary names the episode still in progress, so its recovery gets its own
				// info note.
				if( stale )
					episodeReported = true;

				suppressed = 0;
				suppressedLongest = TimeSpan.Zero;
			}
		}

		/// <summary>
		/// Measures the rate from counter steps summed over a window of at least one second.
		/// </summary>
		/// <param name="refresh">Update counter value.</param>
		/// <param name="now">Current time.</param>
		private void Rate( MeterRefresh refresh, DateTimeOffset now )
		{
			// The first sample, or a clock that moved backwards, only opens a new window. Its step
			// is not counted.
			if( rateStart == DateTimeOffset.MinValue || now < rateStart )
			{
				rateStart = now;
				rateSteps = 0;
				return;
			}

			rateSteps += refresh.Step;
			TimeSpan elapsed = now - rateStart;
			if( elapsed < TimeSpan.FromSeconds( 1 ) )
				return;

			// Windows shorter than one second keep summing steps. For example, 25 steps over 1.25
			// s gives 20 per second.
			perSecond = rateSteps / elapsed.TotalSeconds;
			rateStart = now;
			rateSteps = 0;
		}

		/// <summary>
		/// Tracks the longest gap between refreshes in repeating ten-minute windows.
		/// </summary>
		/// <param name="gap">Time since the previous refresh.</param>
		/// <param name="now">Current time.</param>
		private void Gap( TimeSpan gap, DateTimeOffset now )
		{
			if( gapWindowStart == DateTimeOffset.MinValue )
				gapWindowStart = now;

			// The window rolls over only when a new gap arrives. Info reports the larger of the
			// two windows, so LongestGap covers between ten and twenty minutes of history.
			if( now - gapWindowStart >= ReportInterval )
			{
				gapPrevious = gapCurrent;
				gapCurrent = TimeSpan.Zero;
				gapWindowStart = now;
			}

			if( gap > gapCurrent )
				gapCurrent = gap;
		}

		/// <summary>
		/// Creates the current information snapshot.
		/// </summary>
		public MeterRefreshInfo Info() => new( Meter.Id, Meter.Name, counter, perSecond, plcPerSecond,
			gapCurrent > gapPrevious ? gapCurrent : gapPrevious, episodes, lastEpisode, lastEpisodeDuration, stale );
	}
}
