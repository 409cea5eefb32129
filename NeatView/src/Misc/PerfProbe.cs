/*
 * Optional timing and counting of named code sections. Measure returns a struct scope whose
 * Dispose adds the elapsed Stopwatch ticks to a counter keyed by name, and Count bumps a counter
 * without adding time. Counters are updated lock-free across threads, and Snapshot turns them into
 * millisecond figures sorted by total time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace NeatView.Misc {
	public static class PerfProbe {
		private class Counter {
			public long Count;
			public long TotalTicks;
			public long MaxTicks;
		}

		public struct Sample {
			public long Count;
			public double TotalMs;
			public double MaxMs;
		}

		public struct Scope : IDisposable {
			private readonly string _name;
			private readonly long _start;

			internal Scope(string name, long start) {
				_name = name;
				_start = start;
			}

			public void Dispose() {
				if (_name == null)
					return;

				Add(_name, Stopwatch.GetTimestamp() - _start);
			}
		}

		/// <summary>
		/// Checked only when a scope starts or a count is made, so a scope opened while enabled
		/// still records after the probe is switched off.
		/// </summary>
		public static volatile bool Enabled;

		private static readonly ConcurrentDictionary<string, Counter> Counters =
			new ConcurrentDictionary<string, Counter>(StringComparer.Ordinal);

		/// <summary>
		/// Milliseconds per Stopwatch tick; at a frequency of 10,000,000 one tick is 0.0001 ms.
		/// </summary>
		private static readonly double TicksToMs = 1000.0 / Stopwatch.Frequency;
		public static Scope Measure(string name) {
			if (!Enabled)
				return new Scope();

			return new Scope(name, Stopwatch.GetTimestamp());
		}

		public static void Count(string name) {
			if (Enabled)
				Add(name, 0L);
		}

		private static void Add(string name, long ticks) {
			Counter c = Counters.GetOrAdd(name, _ => new Counter());
			Interlocked.Increment(ref c.Count);
			Interlocked.Add(ref c.TotalTicks, ticks);
			long cur;
			// Compare-and-swap loop: it retries only when another thread changed the maximum in
			// between, and stops once ticks is no longer larger.
			while (ticks > (cur = Volatile.Read(ref c.MaxTicks))) {
				if (Interlocked.CompareExchange(ref c.MaxTicks, ticks, cur) == cur) {
					break;
				}
			}
		}

		public static void Reset() => Counters.Clear();

		public static List<KeyValuePair<string, Sample>> Snapshot() {
			var list = new List<KeyValuePair<string, Sample>>();
			foreach (KeyValuePair<string, Counter> kv in Counters) {
				list.Add(new KeyValuePair<string, Sample>(kv.Key, new Sample {
					Count = Volatile.Read(ref kv.Value.Count),
					TotalMs = Volatile.Read(ref kv.Value.TotalTicks) * TicksToMs,
					MaxMs = Volatile.Read(ref kv.Value.MaxTicks) * TicksToMs
				}));
			}
			// Largest total time first.
			list.Sort((a, b) => b.Value.TotalMs.CompareTo(a.Value.TotalMs));
			return list;
		}
	}
}
