// Stand-in for the maker's EVVOVANLib library: the registry of named databases and the image compressor.
// Only the members that PCGeneric calls.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using EVVOVANDatabase;
using SkiaSharp;

namespace EVVOVANLib
{
    /// <summary>
    /// Named databases; each call fills the sql's {0}, {1}… from its arguments and runs it.
    /// </summary>
    public static class Database
    {
        private static readonly Dictionary<string, BaseDatabase> databases = new Dictionary<string, BaseDatabase>();

        public static void add(string name, BaseDatabase database)
        {
            databases[name] = database;
        }

        public static List<Dictionary<string, string>> select(string name, string sql, params object[] args)
        {
            List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();

            using (DbConnection connection = databases[name].connect())
            using (DbCommand command = createCommand(connection, name, sql, args))
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    Dictionary<string, string> row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                    for (int i = 0; i < reader.FieldCount; i++)
                        row[reader.GetName(i)] = reader.IsDBNull(i) ? "" : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);

                    rows.Add(row);
                }
            }

            return rows;
        }

        public static int insert(string name, string sql, params object[] args)
        {
            return execute(name, sql, args);
        }

        public static int update(string name, string sql, params object[] args)
        {
            return execute(name, sql, args);
        }

        public static int delete(string name, string sql, params object[] args)
        {
            return execute(name, sql, args);
        }

        private static int execute(string name, string sql, object[] args)
        {
            using (DbConnection connection = databases[name].connect())
            using (DbCommand command = createCommand(connection, name, sql, args))
            {
                return command.ExecuteNonQuery();
            }
        }

        private static DbCommand createCommand(DbConnection connection, string name, string sql, object[] args)
        {
            if (args.Length > 0)
                sql = string.Format(CultureInfo.InvariantCulture, sql, args);

            DbCommand command = connection.CreateCommand();
            command.CommandText = databases[name].translate(sql);
            return command;
        }
    }

    public static class ImageCompressor
    {
        private const int maxSide = 1024;

        /// <summary>
        /// The image decoded, made no larger than maxSide on its longest side, and encoded again as JPEG, in Base64.
        /// </summary>
        public static string compressImageToString(FileInfo file)
        {
            using (SKBitmap original = SKBitmap.Decode(file.FullName))
            {
                if (original == null)
                    throw new InvalidDataException("Not an image: '" + file.FullName + "'");

                float scale = Math.Min(1f, (float)maxSide / Math.Max(original.Width, original.Height));
                SKImageInfo size = new SKImageInfo(Math.Max(1, (int)(original.Width * scale)), Math.Max(1, (int)(original.Height * scale)));

                using (SKBitmap resized = original.Resize(size, new SKSamplingOptions(SKFilterMode.Linear)))
                using (SKImage image = SKImage.FromBitmap(resized))
                using (SKData data = image.Encode(SKEncodedImageFormat.Jpeg, 70))
                {
                    return Convert.ToBase64String(data.ToArray());
                }
            }
        }
    }
}
