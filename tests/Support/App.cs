using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace epswebapp.Tests.Support
{
    /// <summary>
    /// The running program (scripts/start.sh) and its database: HTTP calls as the pages and the
    /// PMS make them, and SQL to put rows in and read them back.
    /// </summary>
    public static class App
    {
        public const string BaseUrl = "http://127.0.0.1:8080";
        public const string DbConnection = "Server=127.0.0.1;Port=3306;Database=epsdb;Uid=epsweb;Pwd=epsweb;SslMode=None";

        private static readonly HttpClient client = new HttpClient() { Timeout = TimeSpan.FromMinutes(5) };

        /// <summary>
        /// A fresh id, so that the rows of one test don't meet another's.
        /// </summary>
        public static string NewId(string prefix)
        {
            return prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        public static HttpResponseMessage Get(string path)
        {
            return client.GetAsync(BaseUrl + path).Result;
        }

        public static HttpResponseMessage PostJson(string path, string json)
        {
            return client.PostAsync(BaseUrl + path, new StringContent(json, Encoding.UTF8, "application/json")).Result;
        }

        public static HttpResponseMessage PostForm(string path, params KeyValuePair<string, string>[] fields)
        {
            return client.PostAsync(BaseUrl + path, new FormUrlEncodedContent(fields)).Result;
        }

        public static KeyValuePair<string, string> Field(string name, object value)
        {
            return new KeyValuePair<string, string>(name, Convert.ToString(value));
        }

        public static string Text(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Runs a statement; values are passed as @p0, @p1, ...
        /// </summary>
        public static int Exec(string sql, params object[] values)
        {
            using (MySqlConnection cnn = new MySqlConnection(DbConnection))
            {
                cnn.Open();
                using (MySqlCommand cmd = Command(sql, cnn, values))
                {
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The first column of the first row, or null.
        /// </summary>
        public static object Scalar(string sql, params object[] values)
        {
            using (MySqlConnection cnn = new MySqlConnection(DbConnection))
            {
                cnn.Open();
                using (MySqlCommand cmd = Command(sql, cnn, values))
                {
                    object value = cmd.ExecuteScalar();
                    return value == DBNull.Value ? null : value;
                }
            }
        }

        private static MySqlCommand Command(string sql, MySqlConnection cnn, object[] values)
        {
            MySqlCommand cmd = new MySqlCommand(sql, cnn);
            for (int i = 0; i < values.Length; i++)
            {
                cmd.Parameters.AddWithValue("@p" + i, values[i]);
            }
            return cmd;
        }
    }
}
