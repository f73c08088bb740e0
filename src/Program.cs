/*
 * Scrapes a Steam Workshop browse listing with HtmlAgilityPack, or, given the argument json,
 * prints what an earlier scrape saved. The scrape reads the total item count from the first page
 * and walks the grid of each numbered page. For each item it loads the item's own page to get its
 * size and type, then appends one record to mods.json. The read-back wraps that file into a JSON
 * array and prints each record, so it needs a file written by an earlier scrape.
 */
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace WorkshopParser
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            // Only an exact first argument of json selects the read-back; any other argument, or
            // none, starts a scrape.
            if (args.Length > 0 && args[0] == "json")
            {
                ParseJson();
            }
            else
            {
                Parse();
            }
        }


        private static void Parse()
        {
            int written = 0;
            int p = 0;
            var web = new HtmlWeb();
            string size = "";
            // Pages are later requested by appending &p= to this URL, so any override must already
            // carry a query string.
            string url = Environment.GetEnvironmentVariable("WORKSHOP_URL") ?? "https://steamcommunity.com/workshop/browse/?appid=636480";
            var doc = web.Load(url);
            var totalNode = doc.DocumentNode.SelectSingleNode("//*[@id=\'profileBlock\']/div/div[2]/div[2]");
            // The digits after the last " of " are kept, so a text ending "of 1,234" gives 1234.
            // If that part holds no digits, int.Parse throws on the empty string.
            var text = string.Join("", totalNode.InnerText.Split(" of ").Last().ToCharArray().Where(char.IsDigit));
            int total = int.Parse(text);
            // written counts items, not pages, and is compared with the parsed total, so the loop ends
            // once that many items have been written.
            while (written < total)
            {

                // p is incremented before the first request, so pages are numbered from 1.
                p++;
                // Rows 3 to 12 and columns 1 to 3 give thirty grid cells per page.
                // The cells stop once written reaches the total, as the last page holds fewer.
                for (var row = 3; row < 13; row++)
                {
                    for (int col = 1; col < 4 && written < total; col++)
                    {
                        string name, type, img, id, href, author;

                        // A failed load reloads the page and retries the same cell; a page that
                        // loads without the cell ends the scrape.
                        while (true)
                        {
                            try
                            {
                                var pageDoc = web.Load(url + "&p=" + p);
                                HtmlNode link = pageDoc.DocumentNode.SelectSingleNode("//*[@id=\'profileBlock\']/div/div[" + row + "]/div[" + col + "]/a");
                                // A missing cell with an OK status ends the whole scrape. With any
                                // other status the link is null, reading its href throws, and the
                                // catch retries the cell.
                                if (link == null && web.StatusCode == HttpStatusCode.OK)
                                {
                                    return;
                                }
                                href = link.Attributes["href"].Value;

                                // id keeps only the digits of the href, so a link ending "?id=123"
                                // gives 123.
                                id = string.Join("", href.ToCharArray().Where(char.IsDigit));
                                author = pageDoc.DocumentNode.SelectSingleNode(" //*[@id=\"profileBlock\"]/div/div[" + row + "]/div[" + col + "]/ div[2]/a").InnerText;
                                // "C&amp;C" is removed whole before "amp;" is stripped. In the
                                // reverse order it would survive as "C&C". Other "&amp;" becomes
                                // "&", while apostrophes and "&quot;" are dropped.
                                name = pageDoc.DocumentNode.SelectSingleNode("//*[@id=\"profileBlock\"]/div/div[" + row + "]/div[" + col + "]/a[2]/div")
                                    .InnerText.Replace("\'", "").Replace("C&amp;C", "").Replace("amp;", "").Replace("&quot;","");
                                img = pageDoc.DocumentNode.SelectSingleNode("//*[@id=\"profileBlock\"]/div/div[" + row + "]/div[" + col + "]/a[1]/div/img").Attributes["src"].Value;
                            }
                            catch (Exception e)
                            {
                                // Any failure, including a missing author, name or image node,
                                // reloads the same page with no limit on retries.
                                continue;
                            }
                            break;
                        }


                        // Every path through the body reaches break, so the item page is loaded
                        // once. The try blocks guard only the node lookups, not the load.
                        while (true)
                        {
                            var itemDoc = web.Load(href);
                            try
                            {
                                // Three layouts are tried in turn; if all fail, size is the literal
                                // text none.
                                size = itemDoc.DocumentNode.SelectSingleNode("//*[@id=\"mainContents\"]/div[11]/div/div[2]/div[4]/div[2]/div[1]").InnerText;
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    size = itemDoc.DocumentNode.SelectSingleNode("//*[@id=\"mainContents\"]/div[11]/div/div[2]/div[3]/div[2]/div[1]").InnerText;
                                }
                                catch (Exception ex2)
                                {
                                    try
                                    {
                                        size = itemDoc.DocumentNode.SelectSingleNode("//*[@id=\'mainContents\']/div[11]/div/div[2]/div[2]/div[2]/div[1]").InnerText;
                                    }
                                    catch (Exception ex3)
                                    {
                                        size = "none";
                                    }

                                }

                            }

                            try
                            {
                                // The type link is looked for first under the second block, then
                                // under the first.
                                type = itemDoc.DocumentNode.SelectSingleNode("//*[@id=\'mainContents\']/div[11]/div/div[2]/div[2]/div/a").InnerText;


                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    type = itemDoc.DocumentNode.SelectSingleNode("//*[@id=\"mainContents\"]/div[11]/div/div[2]/div[1]/div[1]/a").InnerText;

                                }
                                catch (Exception ex3)
                                {
                                    // A missing type falls back to the literal text none.
                                    type = "none";
                                }
                            }
                            break;
                        }

                        // written is incremented only after the append, so the count shown leaves
                        // out the item being saved.
                        Console.Clear();
                        Console.WriteLine(written + "/" + total);
                        addtofile(name, type, size, img, id, author);
                        written++;
                    }
                }
            }


        }
        private static void addtofile(string name, string type, string size, string img, string id, string author)
        {
            Console.WriteLine("{0} {1} {2} {3} {4}", id, type, size, name, author);
            // Each record ends with a comma; values are written as escaped JSON strings.
            string mod = "{\"name\":" + JsonConvert.ToString(name) + ",\"type\":" + JsonConvert.ToString(type) + ",\"size\":" + JsonConvert.ToString(size) + ",\"img\":" + JsonConvert.ToString(img) + ",\"id\":" + JsonConvert.ToString(id) + ",\"author\":" + JsonConvert.ToString(author) + "},";
            // AppendAllText creates mods.json if needed and never truncates it, so a new scrape
            // adds to the records already there.
            File.AppendAllText("mods.json", mod);
        }
        private static void ParseJson()
        {

            string tempJson = File.ReadAllText("mods.json");
            // The file holds records with a trailing comma and no brackets, so it is wrapped in an
            // array inside an object before parsing; Json.NET takes the trailing comma.
            string Json = "{\"json\":[" + tempJson + "]}";

            var json = JObject.Parse(Json);
            // Records are printed without author, which MyJsonObject does not map.
            MyJsonObject[] mods = JsonConvert.DeserializeObject<MyJsonObject[]>(json["json"].ToString());
            foreach (var f in mods)
            {
                Console.WriteLine("{0} {1} {2} {3}", f.name, f.type, f.size, f.id);
            }
            // ReadKey keeps the console open until a key is pressed.
            Console.ReadKey();
        }
    }
}
