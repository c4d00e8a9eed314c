/*
 * Tests the running site over HTTP with one WebClient per test, which carries the session cookie
 * from each response into later requests. Pages are fetched with GET, page methods get JSON
 * bodies, and the plan page gets its own hidden fields posted back as a form. Chart reduces plan
 * HTML to one string of line names, part numbers and times, so a whole plan is compared in one
 * assertion. The plan test creates shifts and products through other code before it reads the page
 * for that shift.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;
using DataPage = ePlanner.Menu_items.Data.Data;

namespace ePlanner.Tests
{
    /// <summary>
    /// The pages as a browser gets them from the running site (start.sh; EPLANNER_URL, by default
    /// http://127.0.0.1:8080).
    /// </summary>
    public class PageTests
    {
        /// <summary>
        /// The local address is used only when the variable is unset; an empty value is used as it
        /// is.
        /// </summary>
        private static readonly string Site = Environment.GetEnvironmentVariable("EPLANNER_URL") ?? "http://127.0.0.1:8080";
        /// <summary>
        /// xUnit makes a new instance for each test, so cookies held here do not pass between
        /// tests.
        /// </summary>
        private readonly WebClient client = new WebClient { Encoding = Encoding.UTF8 };

        private string Get(string path)
        {
            var html = client.DownloadString(Site + path);
            var cookie = client.ResponseHeaders["Set-Cookie"];
            if (cookie != null)
            {
                // Only the name=value part before the first semicolon is kept, and every later
                // request from this client sends it, which keeps them in one session.
                client.Headers[HttpRequestHeader.Cookie] = cookie.Split(';')[0];
            }
            return html;
        }

        /// <summary>
        /// Each line of the plan chart, with its operations' part numbers, start and end times.
        /// </summary>
        private static string Chart(string html)
        {
            // Matches the four kinds of item in page order; both time alternatives fill the same
            // group, named time.
            var items = Regex.Matches(html, @"<h5>(?<line>[^<]+)</h5>|<h4>(?<part>[^<]+)<|tdStartTime bigger""><strong>(?<time>[\d.]+)<|tdEndTime bigger""><strong>(?<time>[\d.]+)<");
            // A bar marks the start of each line, so "|SMT 1 0 A100 20" is line SMT 1 followed by
            // its items in page order.
            return String.Join(" ", items.Cast<Match>().Select(m => m.Groups["line"].Success ? "|" + m.Groups["line"].Value : m.Groups["part"].Success ? m.Groups["part"].Value : m.Groups["time"].Value));
        }

        [Fact]
        public void Every_page_has_the_main_menu_and_the_data_page_its_local_menu()
        {
            var pages = new[] { "/ePlanner/Menu_items/Lines.aspx", "/ePlanner/Menu_items/Product/Products.aspx", "/ePlanner/Menu_items/Data/Data.aspx", "/Menu_items_nopermission.aspx" };
            foreach (var page in pages)
            {
                var html = Get(page);
                Assert.Contains("<li><a href='/ePlanner/Menu_items/Product/Products.aspx'>Products</a></li>", html);
                // Only the data page's path contains "/Data/", so the Shifts link must appear
                // there and on no other page.
                Assert.Equal(page.Contains("/Data/"), html.Contains(">Shifts</a>"));
            }
            Assert.Contains("You do not have permission", Get("/Menu_items_nopermission.aspx"));
            Assert.Contains("callPage('GetLines')", Get("/ePlanner/Menu_items/Product/Products.aspx"));
        }

        [Fact]
        public void The_lines_page_lists_the_active_lines()
        {
            var html = Get("/ePlanner/Menu_items/Lines.aspx");
            Assert.Contains("<td>SMT 1</td>", html);
            Assert.Contains("<td>THT 1</td>", html);
            Assert.DoesNotContain("THT 2", html);
        }

        private string PostJson(string path, string json)
        {
            client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
            return client.UploadString(Site + path, json);
        }

        [Fact]
        public void The_data_page_answers_its_methods_and_shows_their_errors()
        {
            var shifts = PostJson("/ePlanner/Menu_items/Data/Data.aspx/GetShift", "{\"date\":\"2199-12-31\"}");
            // The shifts come back as a JSON string inside the reply, so the key "1" shows with
            // backslash-escaped quotes.
            Assert.Contains("\\\"1\\\":", shifts);
            // With an empty date the server answers with status 500, which WebClient raises as a
            // WebException that holds the response.
            var error = Assert.Throws<WebException>(() => PostJson("/ePlanner/Menu_items/Data/Data.aspx/GetShift", "{\"date\":\"\"}"));
            Assert.Equal(HttpStatusCode.InternalServerError, ((HttpWebResponse)error.Response).StatusCode);
        }

        [Fact]
        public void The_plan_page_draws_a_shift_and_optimize_keeps_a_shorter_order()
        {
            DateTime date;
            var shiftID = PageMethodTests.NewShifts(out date)["1"];
            DataPage.AddProductToShift("2", "A100", shiftID);
            DataPage.AddProductToShift("1", "B200", shiftID);
            var url = "/ePlanner/Menu_items/Plan.aspx?ShiftID=" + shiftID;

            var html = Get(url);
            // Before optimizing, both lines run A100 then B200, and SMT 2 ends at 32.
            Assert.Equal("|Timer |SMT 1 0 A100 20 20 B200 21 |SMT 2 20 A100 22 22 B200 32", Chart(html));

            var form = new NameValueCollection();
            // Every hidden input is posted back, decoded from its HTML attribute form, so the
            // postback carries the page's own state.
            foreach (Match field in Regex.Matches(html, @"<input type=""hidden"" name=""([^""]+)"" id=""[^""]*"" value=""([^""]*)"""))
            {
                form[field.Groups[1].Value] = WebUtility.HtmlDecode(field.Groups[2].Value);
            }
            // The Optimize button's name is read from the page, and sending it with its value runs
            // that button on the server.
            form[Regex.Match(html, @"name=""([^""]+)"" value=""Optimize""").Groups[1].Value] = "Optimize";
            var optimized = Encoding.UTF8.GetString(client.UploadValues(Site + url, form));
            // After optimizing, B200 runs first, and SMT 2 ends at 23 instead of 32.
            var best = "|Timer |SMT 1 0 B200 1 1 A100 21 |SMT 2 1 B200 11 21 A100 23";
            Assert.Equal(best, Chart(optimized));

            // A new GET in the same session still shows the optimized order.
            Assert.Equal(best, Chart(Get(url)));
            // With the session gone, Optimize builds the plan again from the database.
            Assert.Equal(best, Chart(Encoding.UTF8.GetString(new WebClient().UploadValues(Site + url, form))));
        }
    }
}
