using System;
using System.Collections.Generic;

namespace MedicalManage.Model.Core
{
    public class CountEntity
    {
        public string Counter { get; set; }
        public string Ip { get; set; }
        public bool ApiIsSuccessed { get; set; }
        public string ApiMessage { get; set; }
        public bool BusinessIsSuccessed { get; set; }
        public string BusinessMessage { get; set; }
    }

    /// <summary>
    /// Stored as int in shutdownconfigexceptions.type.
    /// </summary>
    public enum ShutdownConfigExceptionType
    {
        /// <summary>No shutdown by this config on the exception's date.</summary>
        Disable = 0,
        /// <summary>The config applies on the exception's date whatever its weekday flags.</summary>
        SpecialTime = 1
    }

    public class WorkflowResult
    {
        public Guid Id { get; set; }
        public string WorkflowName { get; set; }
        public bool IsEnd { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime? EndTime { get; set; }
        public List<WorkflowTrack> Tracks { get; set; } = new List<WorkflowTrack>();
    }

    public class WorkflowTrack
    {
        public Guid Id { get; set; }
        public Guid ResultId { get; set; }
        public int HandleMode { get; set; }
        public string Path { get; set; }
        public DateTime Time { get; set; }
    }

    public class BeginBusinessArguments
    {
        public string Id { get; set; }
        public string BusinessName { get; set; }
        public string TerminalId { get; set; }
        public string WorkflowId { get; set; }
    }

    /// <summary>
    /// A started business: the arguments and the time it started.
    /// </summary>
    public class BeginBusinessInformation : BeginBusinessArguments
    {
        public BeginBusinessInformation(BeginBusinessArguments arguments)
        {
            Id = arguments.Id;
            BusinessName = arguments.BusinessName;
            TerminalId = arguments.TerminalId;
            WorkflowId = arguments.WorkflowId;
            Time = DateTime.Now;
        }

        public DateTime Time { get; set; }
    }

    public class FindUsageArguments
    {
        public string TerminalId { get; set; }
        public int? Days { get; set; }
    }

    public class VerifyServiceOptionsInputParam
    {
        public string TerminalMac { get; set; }
        public string TerminalNo { get; set; }
        public string ProductName { get; set; }
        public string Version { get; set; }
    }

    public class UploadTerminalDesktopConfigInputParam
    {
        public string ProductName { get; set; }
        public List<string> DesktopModels { get; set; }
    }

    /// <summary>
    /// One licence entry of the authorization server: a product (model, or "*" for any) and its config.
    /// </summary>
    public class VerifyServiceOptionsContentItem
    {
        public string model { get; set; }
        public string config { get; set; }
    }
}
