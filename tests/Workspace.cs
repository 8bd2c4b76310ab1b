using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

// The tests change the working folder, which the program reads its settings from: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PCGeneric.Tests
{
    /// <summary>
    /// A working folder made from stubs/example: the program's settings, the stand-in Partscheck folder and the packages' data.
    /// </summary>
    class Workspace : IDisposable
    {
        public readonly string path = Path.Combine(Path.GetTempPath(), "pcgeneric-" + Guid.NewGuid().ToString("N"));
        private readonly string previous = Directory.GetCurrentDirectory();

        public Workspace(params string[] hashes)
        {
            copy(Path.Combine(repository(), "stubs", "example"), this.path);
            // The program reads PCGeneric.ini and resolves its relative paths from the working
            // folder, so this must come after the copy; Dispose restores the previous folder.
            Directory.SetCurrentDirectory(this.path);
            // This overwrites any PCGeneric.ini copied from the example. Hashes are numbered from
            // 1, so two hashes give clientHash1 and clientHash2.
            File.WriteAllText("PCGeneric.ini", "[Partscheck]\nsoapUrl=file:partscheck\n");
            for (int i = 0; i < hashes.Length; i++)
                File.AppendAllText("PCGeneric.ini", "clientHash" + (i + 1) + "=" + hashes[i] + "\n");
        }

        /// <summary>
        /// A working folder with the package's databases made from its stand-in schema and the example's data.
        /// </summary>
        public static Workspace withDatabases(string hash, string package)
        {
            var workspace = new Workspace(hash);
            workspace.script("stubs/schema/" + package + ".sql");
            workspace.script("stubs/example/" + package + "/data.sql");
            return workspace;
        }

        public static string repository()
        {
            string folder = AppContext.BaseDirectory;
            // Climbs from the test binaries to the repository root. If no folder above holds
            // stubs/example, GetDirectoryName returns null at the root and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(folder, "stubs", "example")))
                folder = Path.GetDirectoryName(folder);
            return folder;
        }

        public void run()
        {
            new PCGenericProcessor().process();
        }

        /// <summary>
        /// Runs an SQL script of the repository (a stand-in schema or example data) in the working folder.
        /// </summary>
        public void script(string file)
        {
            // Pooling is off so disposing the connection releases any file the script opened
            // before Dispose deletes the folder.
            using (var connection = new SqliteConnection("Data Source=:memory:;Pooling=False"))
            {
                connection.Open();
                var command = connection.CreateCommand();
                // Scripts are read from the repository, not from the working folder.
                command.CommandText = File.ReadAllText(Path.Combine(repository(), file));
                command.ExecuteNonQuery();
            }
        }

        public List<Dictionary<string, string>> select(string database, string sql)
        {
            EVVOVANLib.Database.add("test", new EVVOVANDatabase.MSAccessDatabase(database));
            return EVVOVANLib.Database.select("test", sql);
        }

        public JToken json(string file)
        {
            // A missing file gives null, so tests can assert that something was not written.
            return File.Exists(file) ? JToken.Parse(File.ReadAllText(file)) : null;
        }

        public void writeJson(string file, object value)
        {
            // GetFullPath lets a bare file name work, since its directory name would otherwise be
            // empty and CreateDirectory would throw.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            File.WriteAllText(file, JsonConvert.SerializeObject(value));
        }

        private static void copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string folder in Directory.GetDirectories(from))
                copy(folder, Path.Combine(to, Path.GetFileName(folder)));
        }

        public void Dispose()
        {
            // Leaves the folder first, because the current directory can't be deleted on Windows.
            Directory.SetCurrentDirectory(this.previous);
            Directory.Delete(this.path, true);
        }
    }
}
