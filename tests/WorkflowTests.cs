/*
 * Tests BusinessWorkflow. BeginBusiness records that a business began on a terminal, and FindUsage
 * lists businesses for a terminal ordered by how often they began, optionally within a window of
 * days. SaveResult stores a workflow result together with its tracks. Begin and Usage wrap the
 * calls, and Usage keeps only the named businesses in the order FindUsage returned them, so
 * entries from other tests and runs are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MedicalManage.Business.Core;
using MedicalManage.Common.Configs;
using MedicalManage.Model.Core;
using Sider;
using Xunit;

public class WorkflowTests
{
    static readonly string Run = Guid.NewGuid().ToString("N");

    static void Begin(string business, string terminal)
    {
        new BusinessWorkflow().BeginBusiness(new BeginBusinessArguments
        {
            Id = Guid.NewGuid().ToString(), BusinessName = business, TerminalId = terminal, WorkflowId = "wf-" + Run
        });
    }

    static string[] Usage(string terminal, int? days, params string[] businesses)
    {
        var found = new BusinessWorkflow().FindUsage(new FindUsageArguments { TerminalId = terminal, Days = days });
        return found.Where(businesses.Contains).ToArray();
    }

    [Fact]
    public void FindUsage_ListsBusinessesLeastUsedFirst()
    {
        string terminal = "t-" + Run, most = "most-" + Run, less = "less-" + Run, unused = "unused-" + Run;
        Begin(most, terminal);
        Begin(most, terminal);
        Begin(less, terminal);
        // Begun only on another terminal, so it counts zero here yet is still listed.
        Begin(unused, "other-" + Run);

        // Ascending counts for this terminal: 0, 1 and 2.
        Assert.Equal(new[] { unused, less, most }, Usage(terminal, null, most, less, unused));
    }

    [Fact]
    public void BeginBusiness_IdAlreadyBegunToday_Throws()
    {
        var arguments = new BeginBusinessArguments { Id = "id-" + Run, BusinessName = "b-" + Run, TerminalId = "t-" + Run, WorkflowId = "w-" + Run };
        new BusinessWorkflow().BeginBusiness(arguments);

        // The same Id begun again on the same day is refused.
        Assert.Throws<ApplicationException>(() => new BusinessWorkflow().BeginBusiness(arguments));
    }

    [Fact]
    public void FindUsage_CountsOnlyTheDaysOfTheWindow()
    {
        // Sets of earlier days, as BeginBusiness would have written them on those days.
        string terminal = "window-" + Run, recent = "recent-" + Run, old = "old-" + Run;
        // Writes the Redis sets directly, keyed by the date in yyyyMMdd form, to place begins on
        // past days.
        var redis = new RedisClient(ServiceConfigHelper.RedisAddress);
        void BeganDaysAgo(int days, string business, string id)
        {
            string date = DateTime.Now.AddDays(-days).ToString("yyyyMMdd");
            redis.SAdd("be", business);
            redis.SAdd("ca:" + date + ":b:" + business, id);
            redis.SAdd("ca:" + date + ":t:" + terminal, id);
        }
        BeganDaysAgo(2, recent, "r1");
        BeganDaysAgo(5, old, "o1");
        BeganDaysAgo(5, old, "o2");

        // Within 3 days only recent's one begin counts, so old (0) comes first; within 6 days old
        // has 2 against recent's 1, so recent comes first.
        Assert.Equal(new[] { old, recent }, Usage(terminal, 3, recent, old));
        Assert.Equal(new[] { recent, old }, Usage(terminal, 6, recent, old));
    }

    static WorkflowResult Result(params Guid[] trackIds)
    {
        var result = new WorkflowResult { Id = Guid.NewGuid(), WorkflowName = "wf-" + Run, IsEnd = true, BeginTime = DateTime.Now.AddMinutes(-5), EndTime = DateTime.Now };
        // HandleMode is each track's index and Path ends in it, so the stored rows can be told
        // apart.
        result.Tracks = trackIds.Select((id, i) => new WorkflowTrack { Id = id, ResultId = result.Id, HandleMode = i, Path = "/step" + i, Time = DateTime.Now }).ToList();
        return result;
    }

    [Fact]
    public void SaveResult_StoresTheResultAndItsTracks()
    {
        var result = Result(Guid.NewGuid(), Guid.NewGuid());

        new BusinessWorkflow().SaveResult(result);

        var stored = TestSupport.Query("select WorkflowName, IsEnd from WorkflowResults where Id = @Id", ("@Id", result.Id));
        Assert.Equal(new object[] { "wf-" + Run, true }, Assert.Single(stored));
        var paths = TestSupport.Query("select Path, HandleMode from WorkflowTracks where ResultId = @Id order by Path", ("@Id", result.Id));
        // Path and HandleMode are joined with a slash, so /step0 with 0 gives /step0/0.
        Assert.Equal(new[] { "/step0/0", "/step1/1" }, paths.Select(r => r[0] + "/" + r[1]));
    }

    [Fact]
    public void SaveResult_FailingTrackInsert_LeavesNoResultRow()
    {
        var repeated = Guid.NewGuid();
        // Both tracks share one Id, so the second track insert fails.
        var result = Result(repeated, repeated);

        Assert.Throws<System.Data.SqlClient.SqlException>(() => new BusinessWorkflow().SaveResult(result));

        // The result row is absent too, so a failing track must leave neither the result nor any
        // tracks behind.
        Assert.Empty(TestSupport.Query("select Id from WorkflowResults where Id = @Id", ("@Id", result.Id)));
        Assert.Empty(TestSupport.Query("select Id from WorkflowTracks where ResultId = @Id", ("@Id", result.Id)));
    }
}
