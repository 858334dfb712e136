using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CeUpgrader.Models;
using CeUpgrader.SaveLoadProviders;
using Microsoft.Data.Sqlite;
using Xunit;

namespace CeUpgrader.Tests
{
	/// <summary>
	/// A program core beside CoreTests' one. The database path is relative to the working folder,
	/// so pooled SQLite connections still open on the other core's file are closed first and last.
	/// </summary>
	public class CoreFindsFixture : CoreFixture, IDisposable
	{
		public CoreFindsFixture() => SqliteConnection.ClearAllPools();

		public new void Dispose()
		{
			base.Dispose();
			SqliteConnection.ClearAllPools();
		}
	}

	/// <summary>
	/// Cases for the core's statistics and providers.
	/// </summary>
	public class CoreFindsTests : IClassFixture<CoreFindsFixture>
	{
		private readonly CoreFixture _f;
		private readonly CancellationToken _t = CancellationToken.None;
		public CoreFindsTests(CoreFindsFixture f) => _f = f;

		private static async Task<bool> Until(Func<Task<bool>> done)
		{
			for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(5); await Task.Delay(50))
				if (await done()) return true;
			return false;
		}

		[Fact]
		public async Task StatisticsTimer_SavesASnapshotTheDayAfterOne()
		{
			var guid = await _f.NewSession();
			var stats = _f.Main.StatisticsProvider;
			var statistic = new FlasherStatistic(_f.Main.SessionProvider, stats, _f.Main.LoggerFactory.CreateLogger(""));
			// The timer's tick and the date it keeps, as a tick ten minutes apart would find them.
			var tick = typeof(FlasherStatistic).GetMethod("CheckSaveDate", BindingFlags.Instance | BindingFlags.NonPublic);
			var lastDate = typeof(FlasherStatistic).GetField("LastDate", BindingFlags.Instance | BindingFlags.NonPublic);

			tick.Invoke(statistic, new object[] { null });
			Assert.True(await Until(async () => (await stats.GetLastStatistics(guid, _t)).IsSuccess));
			await _f.Main.DevicesProvider.AddDevicesAsync(guid, new[] { new DeviceState { Name = "d" } }, _t);

			// The same snapshot, had it been saved a day earlier: today's tick saves a new one.
			lastDate.SetValue(statistic, ((DateTime)lastDate.GetValue(statistic)).AddDays(-1));
			tick.Invoke(statistic, new object[] { null });
			Assert.True(await Until(async () => (await stats.GetLastStatistics(guid, _t)).Value.DeviceAll == 1));
		}

		[Fact]
		public void ProviderFactory_CreatesProviderWithPublicConstructor()
		{
			var factory = new ProviderFactory(_f.Main.LoggerFactory);
			Assert.NotNull(factory.CreateProvider<DevicesProvider>());
		}
	}
}
