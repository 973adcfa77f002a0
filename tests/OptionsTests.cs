/*
 * Tests BusinessOptions.GetTerminalOptions, which yields today's shutdown moment for a terminal
 * from shutdown configs stored in the database. The helpers insert configs with one flag per
 * weekday, link them to a terminal or mark them default, and add dated exceptions; the constructor
 * resets the defaults before each test. The tests expect a terminal's own configs to win over the
 * default and the earliest shutdown among today's active configs to be taken. They also expect the
 * current time when the startup time is far ahead, and null when no config is active today.
 */
using System;
using System.Linq;
using MedicalManage.Business.Core;
using MedicalManage.Model.Core;
using Xunit;

public class OptionsTests
{
    /// <summary>
    /// Sunday to Saturday, used both as the weekday column names and as the parameter names.
    /// </summary>
    static readonly string[] Days = Enum.GetNames(typeof(DayOfWeek));

    /// <summary>
    /// Stores a shutdown config for the terminal (none: a default config) that is flagged on every
    /// weekday, or on every weekday but today.
    /// </summary>
    static Guid Config(string terminal, TimeSpan startup, TimeSpan shutdown, bool today = true)
    {
        var id = Guid.NewGuid();
        var columns = string.Join(", ", Days);
        TestSupport.Execute(
            "insert into shutdownconfigs(id, name, isdefault, startuptime, shutdowntime, " + columns + ") values(@id, @name, @isdefault, @startup, @shutdown, @"
            + string.Join(", @", Days) + ")",
            new[] { ("@id", (object)id), ("@name", "config " + terminal), ("@isdefault", terminal == null), ("@startup", startup), ("@shutdown", shutdown) }
                .Concat(Days.Select(d => ("@" + d, (object)(today || d != DateTime.Now.DayOfWeek.ToString())))).ToArray());
        if (terminal != null)
        {
            TestSupport.Execute("insert into shutdownconfigterminalrelations(id, shutdownconfigid, terminalid) values(@id, @config, @terminal)",
                ("@id", Guid.NewGuid()), ("@config", id), ("@terminal", terminal));
        }
        return id;
    }

    static void AddException(Guid config, ShutdownConfigExceptionType type, int daysFromToday = 0)
    {
        TestSupport.Execute("insert into shutdownconfigexceptions(id, shutdownconfigid, type, date) values(@id, @config, @type, @date)",
            ("@id", Guid.NewGuid()), ("@config", config), ("@type", (int)type), ("@date", DateTime.Today.AddDays(daysFromToday)));
    }

    static DateTime? Options(string terminal)
    {
        return new BusinessOptions().GetTerminalOptions(terminal);
    }

    static string NewTerminal()
    {
        return "terminal-" + Guid.NewGuid();
    }

    /// <summary>
    /// xUnit creates a new instance for every test, so each test starts with exactly this default.
    /// </summary>
    public OptionsTests()
    {
        // One default config only: shutdown at 17:00 every day.
        TestSupport.Execute("delete from shutdownconfigs where isdefault = @isdefault", ("@isdefault", true));
        Config(null, TimeSpan.Zero, new TimeSpan(17, 0, 0));
    }

    [Fact]
    public void TerminalConfig_IsUsedOverTheDefaults()
    {
        string terminal = NewTerminal();
        Config(terminal, TimeSpan.Zero, new TimeSpan(19, 0, 0));

        Assert.Equal(DateTime.Today.AddHours(19), Options(terminal));
        // A terminal with no linked config falls back to the default 17:00.
        Assert.Equal(DateTime.Today.AddHours(17), Options(NewTerminal()));
    }

    [Fact]
    public void ExceptionsToday_DisableDropsAConfig_SpecialTimeKeepsOneFlaggedOff()
    {
        string terminal = NewTerminal();
        var disabled = Config(terminal, TimeSpan.Zero, new TimeSpan(18, 0, 0));
        AddException(disabled, ShutdownConfigExceptionType.Disable);
        // An exception on another day must not bring the disabled config back today.
        AddException(disabled, ShutdownConfigExceptionType.SpecialTime, -1);
        // This config is flagged today but is later than 20:00, so it checks that the earliest
        // shutdown is chosen.
        Config(terminal, TimeSpan.Zero, new TimeSpan(21, 0, 0));
        // This config is not flagged today, yet today's SpecialTime exception keeps it.
        AddException(Config(terminal, TimeSpan.Zero, new TimeSpan(20, 0, 0), today: false), ShutdownConfigExceptionType.SpecialTime);
        Config(terminal, TimeSpan.Zero, new TimeSpan(19, 0, 0), today: false);

        // 18:00 is disabled and 19:00 is not flagged today: the earliest left is 20:00.
        Assert.Equal(DateTime.Today.AddHours(20), Options(terminal));
    }

    [Fact]
    public void StartupTime_MoreThanHalfAnHourAhead_ReturnsNow()
    {
        string terminal = NewTerminal();
        var now = DateTime.Now;
        // Startup is 90 minutes from now, capped at 23:59 (1439 minutes): at 10:00 it is 11:30, at
        // 23:45 only 23:59.
        var startup = TimeSpan.FromMinutes(Math.Min(now.TimeOfDay.TotalMinutes + 90, 24 * 60 - 1));
        Config(terminal, startup, new TimeSpan(23, 59, 0));

        var shutdown = Options(terminal);

        if ((startup - now.TimeOfDay).TotalMinutes > 30)
        {
            // The bounds are taken before and after the call, so the result must be the current
            // time and not the 23:59 shutdown.
            Assert.InRange(shutdown.Value, now, DateTime.Now);
        }
        else
        {
            // Past 23:29 no startup time of the day is more than half an hour ahead.
            Assert.Equal(DateTime.Today.AddMinutes(23 * 60 + 59), shutdown);
        }
    }

    [Fact]
    public void NoConfigForToday_ReturnsNull()
    {
        string terminal = NewTerminal();
        Config(terminal, TimeSpan.Zero, new TimeSpan(18, 0, 0), today: false);

        Assert.Null(Options(terminal));
    }
}
