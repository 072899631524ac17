/*
 * Checks the small rules the launcher applies: reading its command line, picking the test or live
 * channel and sector, parsing the status page, holding Play, measuring download speed and finding
 * desktop folders.
 */
using PelleVik.Launch;
using PelleVik.Launcher;

namespace PelleVik.Tests;

public class RuleTests
{
	[Fact]
	public void LauncherArgs_reads_commands_anywhere_and_keeps_the_rest_for_the_game()
	{
		var install = LauncherArgs.Parse(["--no-menu", "--install", "--folder", "D"]);
		// A bare --install sets Install; --folder takes the next word, and --no-menu may stand
		// before the command.
		Assert.Equal((true, null, "D", true), (install.Install, install.Root, install.Folder, install.NoMenu));
		var rooted = LauncherArgs.Parse(["--install", "R", "--install", "S"]);
		// A root after --install sets Root and leaves Install false; of two roots the first is
		// kept.
		Assert.Equal((false, "R"), (rooted.Install, rooted.Root));
		// WithoutCommands drops --yes, --folder with its value and a bare --install, but keeps
		// --install with its root.
		Assert.Equal(["--install", "R", "-x", "--handed-off"],
			LauncherArgs.WithoutCommands(["--install", "R", "--yes", "-x", "--folder", "F", "--install", "--handed-off"]));
	}

	[Fact]
	public void The_test_builds_choice_picks_the_channel_and_the_sector_unless_given()
	{
		using var s = new Scratch();
		Assert.Equal("live", TestBuilds.ChannelFor(s.Root, null));
		TestBuilds.Choose(s.Root, true);
		Assert.Equal("staging", TestBuilds.ChannelFor(s.Root, null));
		Assert.Equal("live", TestBuilds.ChannelFor(s.Root, "live"));
		Assert.Equal(Path.Combine(s.Root, "staging", "game"), LauncherPaths.Under(s.Root, "staging").Game);
		TestBuilds.Choose(s.Root, false);
		Assert.Equal("live", TestBuilds.ChannelFor(s.Root, null));
		Assert.Equal((Sector.Staging, Sector.Live, "ws://x/play"), (Sector.For("staging", null), Sector.For("live", null), Sector.For("staging", "ws://x/play")));
	}

	[Fact]
	public void A_status_page_is_read_as_online_only_with_a_pilot_count()
	{
		Assert.Equal("Sector online · 3 pilots", SectorStatus.Parse("{\"pilots\":3}").Says);
		Assert.Equal("Test sector online · 1 pilot", SectorStatus.Parse("{\"pilots\":1}").Named("Test sector"));
		// Protocol and schema are kept only as a number and a non-empty string; otherwise the page
		// is still online with just its pilots.
		Assert.Equal(new SectorStatus(true, 0, 4, "s1"), SectorStatus.Parse("{\"pilots\":0,\"protocol\":4,\"schema\":\"s1\"}"));
		Assert.Equal(new SectorStatus(true, 2), SectorStatus.Parse("{\"pilots\":2,\"protocol\":\"4\",\"schema\":\"\"}"));
		Assert.All(["{}", "[1]", "{\"pilots\":\"3\"}", "<html>"], page => Assert.Equal("Sector offline", SectorStatus.Parse(page).Says));
	}

	[Fact]
	public void Play_is_held_only_when_an_online_sector_disagrees_with_this_build()
	{
		var wire = new GameWire(1, "/games/pellevik/game.sh", 4, "s1");
		Assert.Equal(PlayHold.Held, PlayHold.Holds(wire, "/games/pellevik/game.sh", new SectorStatus(true, 1, 4, "s2")));
		Assert.Equal(PlayHold.Held, PlayHold.Holds(wire, "/games/pellevik/./game.sh", new SectorStatus(true, 1, 5, "s1")));
		Assert.Null(PlayHold.Holds(wire, "/games/pellevik/game.sh", new SectorStatus(true, 1, 4, "s1")));
		// A status without a schema does not hold Play here, even though protocol 5 differs from
		// the build's 4.
		Assert.Null(PlayHold.Holds(wire, "/games/pellevik/game.sh", new SectorStatus(true, 1, 5)));
		Assert.Null(PlayHold.Holds(wire, "/games/pellevik/game.sh", new SectorStatus(false, 0, 5, "s2")));
		// A wire for another entry path does not hold, though "./" inside the same path still
		// matches.
		Assert.Null(PlayHold.Holds(wire, "/games/other/game.sh", new SectorStatus(true, 1, 5, "s2")));
	}

	[Fact]
	public void The_transfer_rate_is_measured_over_its_window()
	{
		var rate = new TransferRate(4);
		rate.Add(0, 0);
		rate.Add(0.25, 1_000_000);
		Assert.Null(rate.Describe(1_000_000, 10_000_000));
		rate.Add(1, 2_000_000);
		// 2,000,000 bytes over one second is 2.0 MB/s, and the 8,000,000 left take four seconds.
		Assert.Equal("2.0 MB/s · under a minute left", rate.Describe(2_000_000, 10_000_000));
		rate.Add(10, 2_000_000);
		rate.Add(11, 2_500_000);
		// With a four-second window only the samples at 10 and 11 count: 500,000 bytes a second,
		// so the 97,500,000 left take 195 seconds, shown rounded up as 4 min.
		Assert.Equal("500 KB/s · 4 min left", rate.Describe(2_500_000, 100_000_000));
		rate.Reset();
		Assert.Null(rate.Describe(0, 1));
	}

	[Fact]
	public void DesktopPlaces_take_absolute_xdg_homes_and_fall_back_under_home()
	{
		var env = new Dictionary<string, string?> { ["HOME"] = "/h", ["XDG_DATA_HOME"] = "/data", ["XDG_CONFIG_HOME"] = "relative" };
		var places = DesktopPlaces.From(name => env.GetValueOrDefault(name), () => "/h/Työpöytä/");
		// A relative XDG_CONFIG_HOME is ignored in favour of HOME/.config, and the desktop folder
		// loses its trailing slash.
		Assert.Equal(("/data/PelleVik", "/h/.config/PelleVik/install-folder", "/h/.local/bin", "/h/Työpöytä"),
			(places.DefaultRoot, places.Locator, places.Bin, places.Desktop));
		Assert.Equal("/data/godot/app_userdata/PelleVik Launcher", places.LauncherData);
	}
}
