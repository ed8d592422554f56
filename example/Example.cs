// コメントビューアの役だけをする例: bilibili.dll を読み込み、CommentPlugin.CommentIPlugin を実装する型を作って、
// 一行ずつ打ち込まれたコマンドでジョブを呼び、結果を表示する。
// 使い方: mono Example.exe bilibili.dll のパス
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Threading.Tasks;
using CommentPlugin;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Loads the assembly named by the first argument and runs one interactive session per
        /// plugin type found, one after another on the same console, so a second plugin starts
        /// reading input only after the first session ends.
        /// </summary>
        public static async Task Main(string[] args)
        {
            foreach (Type type in Assembly.LoadFrom(args[0]).GetTypes())
            {
                // The !IsAbstract test drops the interface itself and abstract classes, which
                // IsAssignableFrom also accepts; CreateInstance then needs a public parameterless
                // constructor.
                if (typeof(CommentIPlugin).IsAssignableFrom(type) && !type.IsAbstract)
                {
                    await RunAsync((CommentIPlugin)Activator.CreateInstance(type));
                }
            }
        }

        private static async Task RunAsync(CommentIPlugin plugin)
        {
            Console.WriteLine(plugin.viewName + " / " + plugin.siteName + " / " + plugin.siteURL);
            Console.WriteLine("canAppend=" + plugin.canAppend + " canLimit=" + plugin.canLimit + " needLogin=" + plugin.needLogin
                + " needCaptcha=" + plugin.needCaptcha + " needCaptcha_Get=" + plugin.needCaptcha_Get
                + " needCaptcha_Post=" + plugin.needCaptcha_Post + " needCaptcha_MovieInfo=" + plugin.needCaptcha_MovieInfo);
            Console.WriteLine("version " + await plugin.CheckUpdateAsync());

            string line;
            // Ends on end of input (ReadLine gives null) as well as on quit.
            while ((line = Console.ReadLine()) != null && line != "quit")
            {
                // Splitting into at most five pieces keeps spaces inside the last piece, so "post
                // 100 115 ue hello world" gives COMMENT "hello world"; every command checks its
                // exact count, so extra words fall through to the help text.
                string[] w = line.Split(new[] { ' ' }, 5);
                if (w[0] == "urls" && w.Length == 4)
                {
                    Console.WriteLine(plugin.MovieURL(w[1]) + "\n" + plugin.TagURL(w[2]) + "\n" + plugin.SearchURL(w[3]));
                }
                else if (w[0] == "captcha" && w.Length == 2)
                {
                    Bitmap captcha = await plugin.GetCaptchaAsync();
                    // continue skips the save and goes back to read the next command.
                    if (captcha == null)
                    {
                        Console.WriteLine("no captcha came");
                        continue;
                    }
                    captcha.Save(w[1], ImageFormat.Png);
                    Console.WriteLine("captcha saved to " + w[1]);
                }
                else if (w[0] == "login" && w.Length == 4)
                {
                    // Account and password are set on the plugin before LoginAsync, which takes
                    // only the captcha code.
                    plugin.account = w[1];
                    plugin.password = w[2];
                    string result = await plugin.LoginAsync(w[3]);
                    plugin.isLogin = result == null;                    // ビューアと同じく結果からログイン状態を決める
                    Console.WriteLine(result ?? "ok");
                }
                else if (w[0] == "comments" && w.Length == 2)
                {
                    // Passes the plugin's own limit; an empty string is printed as no comments.
                    string xml = await plugin.GetCommentAsync(w[1], plugin.limit);
                    Console.WriteLine(xml == "" ? "no comments" : xml);
                }
                else if (w[0] == "post" && w.Length == 5)
                {
                    // Arguments follow the interface order (id, comment, mail, vpos), so w[4] goes
                    // before w[3] and VPOS is parsed as a long; an empty result means posted,
                    // anything else is printed as it came.
                    string result = await plugin.PostCommentAsync(w[1], w[4], w[3], long.Parse(w[2]));
                    Console.WriteLine(result == "" ? "posted" : result);
                }
                else if (w[0] == "movie" && w.Length == 2)
                {
                    Console.WriteLine((await plugin.GetMovieInfoAsync(w[1])).OuterXml);
                }
                else
                {
                    // Reached for an unknown command or a known one with the wrong number of
                    // words.
                    Console.WriteLine("commands: urls ID TAG WORD | captcha FILE | login ACCOUNT PASSWORD CODE | comments ID | post ID VPOS MAIL COMMENT | movie ID | quit");
                }
            }
        }
    }
}
