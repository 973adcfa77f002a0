/*
 * Tests BusinessCounter.Count against the database. Each call with a name adds one to that name's
 * Counter row and writes one CounterRecord that carries the new count and the call's messages.
 * Every test uses a fresh Guid-based name, so rows left by earlier runs or by other tests never
 * match the queries.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MedicalManage.Business.Core;
using MedicalManage.Model.Core;
using Xunit;

public class CounterTests
{
    /// <summary>
    /// Builds one call for the given name; the whitespace-only ApiMessage and the business fields
    /// are what the record assertions check.
    /// </summary>
    static CountEntity Call(string name)
    {
        return new CountEntity { Counter = name, Ip = "127.0.0.1", ApiIsSuccessed = true, ApiMessage = " ", BusinessIsSuccessed = false, BusinessMessage = "refused" };
    }

    [Fact]
    public void Count_NewName_CountsFromOneAndRecordsEachCall()
    {
        string name = "counter-" + Guid.NewGuid();

        Assert.Equal(1, new BusinessCounter().Count(Call(name)));
        Assert.Equal(2, new BusinessCounter().Count(Call(name)));

        var records = TestSupport.Query(
            @"select r.Count, r.ApiMessage, r.BusinessMessage, r.ApiIsSuccessed from CounterRecord r
              join Counter c on c.id = r.CounterId where c.name = @name order by r.Count", ("@name", name));
        Assert.Equal(new[] { 1, 2 }, records.Select(r => (int)r[0]));
        // The columns after Count must read NULL, refused and true, so the test expects the
        // whitespace-only ApiMessage to be stored as NULL.
        Assert.All(records, r => Assert.Equal(new object[] { DBNull.Value, "refused", true }, r.Skip(1)));
        Assert.Equal(2, (int)Assert.Single(TestSupport.Query("select count from Counter where name = @name", ("@name", name)))[0]);
    }

    [Fact]
    public async Task Count_ConcurrentCallsOnANewName_EachGetsItsOwnCount()
    {
        string name = "counter-" + Guid.NewGuid();

        // Runs eight calls on a name that has no row yet. LongRunning asks for a separate thread
        // per task, so the calls overlap instead of queuing. Getting the distinct counts 1 to 8
        // shows that no two calls read the same value.
        var counts = await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => Task.Factory.StartNew(() => new BusinessCounter().Count(Call(name)), TaskCreationOptions.LongRunning)));

        Assert.Equal(Enumerable.Range(1, 8), counts.OrderBy(c => c));
        Assert.Equal(8, (int)Assert.Single(TestSupport.Query("select count from Counter where name = @name", ("@name", name)))[0]);
    }

    [Fact]
    public void Count_NameStoredTwice_ThrowsAndWritesNothing()
    {
        string name = "counter-" + Guid.NewGuid();
        foreach (var id in new[] { Guid.NewGuid(), Guid.NewGuid() })
        {
            // Two rows share the name, each at count 5, so the name no longer matches a single
            // counter.
            TestSupport.Execute("insert into Counter(id, name, count) values(@id, @name, @count)", ("@id", id), ("@name", name), ("@count", 5));
        }

        Assert.Throws<ApplicationException>(() => new BusinessCounter().Count(Call(name)));

        Assert.Equal(new[] { 5, 5 }, TestSupport.Query("select count from Counter where name = @name", ("@name", name)).Select(r => (int)r[0]));
        Assert.Empty(TestSupport.Query("select r.Id from CounterRecord r join Counter c on c.id = r.CounterId where c.name = @name", ("@name", name)));
    }
}
