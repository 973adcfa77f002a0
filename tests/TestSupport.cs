/*
 * Test helpers: Execute and Query run parameterised SQL on their own DBClient connections,
 * UseSettings points ServiceConfigHelper at an edited copy of the settings until disposed, and
 * LicenceServerReceived parses the licence server's log.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MedicalManage.Common.Configs;
using MedicalManage.Interface.DAL.JGDQ;
using Xunit;

// The tests share the static settings file name and the runtime cache.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class TestSupport
{
    /// <summary>
    /// Each call opens and disposes its own connection with no transaction, and returns the
    /// affected row count.
    /// </summary>
    public static int Execute(string sql, params (string Name, object Value)[] parameters)
    {
        using (var conn = DBClient.GetDBConnection())
        {
            conn.Open();
            using (var cmd = Command(conn, sql, parameters))
            {
                return cmd.ExecuteNonQuery();
            }
        }
    }

    public static List<object[]> Query(string sql, params (string Name, object Value)[] parameters)
    {
        var rows = new List<object[]>();
        using (var conn = DBClient.GetDBConnection())
        {
            conn.Open();
            using (var cmd = Command(conn, sql, parameters))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    // GetValues fills the array in column order; database nulls arrive as
                    // DBNull.Value.
                    reader.GetValues(row);
                    rows.Add(row);
                }
            }
        }
        return rows;
    }

    static IDbCommand Command(IDbConnection conn, string sql, (string Name, object Value)[] parameters)
    {
        var cmd = DBClient.GetDBCommand(conn);
        cmd.CommandText = sql;
        foreach (var p in parameters)
        {
            cmd.Parameters.Add(DBClient.GetDBParameter(p.Name, p.Value));
        }
        return cmd;
    }

    /// <summary>
    /// Writes a copy of the shipped settings with the given elements changed (a null value removes
    /// the element) and makes it the settings file until the returned object is disposed.
    /// </summary>
    public static IDisposable UseSettings(params (string Name, string Value)[] changes)
    {
        string directory = AppDomain.CurrentDomain.BaseDirectory;
        var doc = XDocument.Load(Path.Combine(directory, "MedicalManage.config"));
        foreach (var change in changes)
        {
            // Removing first lets one change replace an element or, with a null value, delete it;
            // every element of that name goes.
            doc.Root.Elements(change.Name).Remove();
            if (change.Value != null) doc.Root.Add(new XElement(change.Name, change.Value));
        }
        // A GUID-based name per call keeps each copy separate from earlier ones.
        string file = "test-" + Guid.NewGuid().ToString("N") + ".config";
        doc.Save(Path.Combine(directory, file));
        ServiceConfigHelper.AppConfigConfigFile = file;
        return new Restore();
    }

    class Restore : IDisposable
    {
        public void Dispose()
        {
            // Always returns to the shipped name, whatever file was active before.
            ServiceConfigHelper.AppConfigConfigFile = "MedicalManage.config";
        }
    }

    /// <summary>What the licence server stand-in printed, on the lines holding text: (path, body).</summary>
    public static List<(string Path, string Body)> LicenceServerReceived(string text)
    {
        var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "start.sh"))) directory = directory.Parent;
        // ReadWrite sharing lets this open the log while the server still writes it; Split(' ', 4)
        // keeps a body with spaces whole, so "POST /model/upload Hospital-Key=K {"a": 1}" gives
        // /model/upload and {"a": 1}.
        using (var stream = new FileStream(Path.Combine(directory.FullName, ".run", "licence.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            // Each line: POST PATH Hospital-Key=KEY BODY
            return new StreamReader(stream).ReadToEnd().Split('\n').Where(l => l.Contains(text))
                .Select(l => l.Split(' ', 4)).Select(parts => (parts[1], parts[3])).ToList();
        }
    }
}
