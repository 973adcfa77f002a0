// The library's start: runs one job of the business layer with the arguments given and prints
// what it returned. Run ../start.sh first. Usage: dotnet run --project example -- JOB ARGS...
using System;
using System.Linq;
using MedicalManage.Business.Core;
using MedicalManage.Model.Core;

static class Program
{
    /// <summary>
    /// Takes the job name from args[0] and hands the rest, as a, to the job by position. Exit code
    /// 0 means the job ran, 2 means the job was unknown or missing, and 1 means an exception
    /// escaped. That exception can come from the job itself, from a missing argument
    /// (IndexOutOfRangeException) or from a bool or int that does not parse.
    /// </summary>
    static int Main(string[] args)
    {
        try
        {
            string[] a = args.Skip(1).ToArray();
            // FirstOrDefault gives null when no arguments are given, and null falls through to
            // default.
            switch (args.FirstOrDefault())
            {
                case "count":
                    // Six arguments in this order: counter, ip, API success (true/false), API
                    // message, business success (true/false), business message.
                    Console.WriteLine(new BusinessCounter().Count(new CountEntity
                    {
                        Counter = a[0], Ip = a[1], ApiIsSuccessed = bool.Parse(a[2]), ApiMessage = a[3],
                        BusinessIsSuccessed = bool.Parse(a[4]), BusinessMessage = a[5]
                    }));
                    break;
                case "options":
                    Console.WriteLine(new BusinessOptions().GetTerminalOptions(a[0]));
                    break;
                case "save-result":
                    // BeginTime and EndTime both take the current time. Every argument after the
                    // first two becomes one track carrying result.Id, in order, so "save-result
                    // flow true p1 p2" stores two tracks.
                    var result = new WorkflowResult { Id = Guid.NewGuid(), WorkflowName = a[0], IsEnd = bool.Parse(a[1]), BeginTime = DateTime.Now, EndTime = DateTime.Now };
                    result.Tracks = a.Skip(2).Select(path => new WorkflowTrack { Id = Guid.NewGuid(), ResultId = result.Id, Path = path, Time = DateTime.Now }).ToList();
                    new BusinessWorkflow().SaveResult(result);
                    Console.WriteLine(result.Id);
                    break;
                case "begin":
                    new BusinessWorkflow().BeginBusiness(new BeginBusinessArguments { Id = a[0], BusinessName = a[1], TerminalId = a[2], WorkflowId = a[3] });
                    break;
                case "usage":
                    // With only a terminal id, Days stays null and FindUsage gets no day count.
                    // "usage T1 7" passes 7.
                    var usage = new BusinessWorkflow().FindUsage(new FindUsageArguments { TerminalId = a[0], Days = a.Length > 1 ? int.Parse(a[1]) : (int?)null });
                    Console.WriteLine(string.Join(Environment.NewLine, usage));
                    break;
                case "verify":
                    // Four arguments in this order: terminal MAC, terminal number, product name,
                    // version.
                    Console.WriteLine(new BusinessVerifyServiceOptions().VerifyServiceOptions(new VerifyServiceOptionsInputParam { TerminalMac = a[0], TerminalNo = a[1], ProductName = a[2], Version = a[3] }));
                    break;
                case "desktop":
                    // The delayed sync runs on a foreground thread, so the program ends once it has run.
                    new BusinessVerifyServiceOptions().UploadTerminalDesktopConfig(new UploadTerminalDesktopConfigInputParam { ProductName = a[0], DesktopModels = a.Skip(1).ToList() });
                    break;
                case "unavailable":
                    Console.WriteLine(string.Join(Environment.NewLine, new BusinessVerifyServiceOptions().QueryUnAvailableModules(a[0])));
                    break;
                default:
                    Console.Error.WriteLine("jobs: count, options, save-result, begin, usage, verify, desktop, unavailable");
                    return 2;
            }
            return 0;
        }
        catch (Exception e)
        {
            // The full exception, stack trace included, goes to stderr, so stdout carries only job
            // results.
            Console.Error.WriteLine(e);
            return 1;
        }
    }
}
