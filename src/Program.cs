/*
 * Runs a chat bot that learns replies: a message starting with the trigger word is reduced to a
 * key, and the text stored in a file named after that key is sent back, or the user is asked to
 * teach a reply. A later message starting with % saves its text as the reply for the last key
 * seen, held in the shared compiledmsg and messagestr fields. Main blocks on AsyncMain, which logs
 * in, starts the client and wires MessageReceived. Logger writes client and command log events to
 * the console and to log.txt.
 */
using System;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Text;
using Discord;
using Discord.WebSocket;
using Discord.Commands;
using Discord.Net.Providers.WS4Net;
using Microsoft.Extensions.DependencyInjection;
using Discord.Rest;
using Discord.Net.Rest;
using System.Diagnostics;

namespace VelviNor
{
    class Program
    {
        private readonly DiscordSocketClient client;
        private readonly CommandService commands = new CommandService();
        private IServiceProvider services;
        /// <summary>
        /// Key of the latest trigger message from any user or channel; null until the first one,
        /// which stops the % branch from writing before any key exists.
        /// </summary>
        public string compiledmsg;
        /// <summary>
        /// Latest trigger text as typed, echoed back in replies.
        /// </summary>
        public string messagestr;

        static void Main(string[] args)
            => new Program().AsyncMain().GetAwaiter().GetResult();

        private Program()
        {
            // MessageContent is needed to read message text; when DISCORD_API_URL is set, REST
            // calls go to that base URL instead of the default.
            client = new DiscordSocketClient(new DiscordSocketConfig { LogLevel = LogSeverity.Info, WebSocketProvider = WS4NetProvider.Instance, GatewayIntents = GatewayIntents.AllUnprivileged | GatewayIntents.MessageContent, RestClientProvider = url => DefaultRestClientProvider.Instance(Environment.GetEnvironmentVariable("DISCORD_API_URL") ?? url) });
        }

        private async Task AsyncMain()
        {

            client.Log += Logger;
            commands.Log += Logger;
            // The token is read from conf/token.txt beside the entry assembly, not from the
            // working directory.
            string tokenstart = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            string tokenpath = Path.Combine(tokenstart, "conf", "token.txt");
            string token = File.ReadAllText(tokenpath);
            await client.LoginAsync(TokenType.Bot, token);
            await client.StartAsync();
            await commands.AddModulesAsync(Assembly.GetEntryAssembly(), services);
            ConfigureServices();
            // Waits forever so the process stays up while events fire.
            await Task.Delay(-1);

        }
        private IServiceProvider ConfigureServices()
        {
            client.MessageReceived += MessageReceived;
            return services = new ServiceCollection().AddSingleton(client).AddSingleton(commands).BuildServiceProvider();

        }

        private async Task MessageReceived(SocketMessage message)
        {
            if (message.Content.StartsWith("Elvovik ") | message.Content.StartsWith("elvovik "))
            {
                 
                // Drops the eight characters of the trigger word and its space.
                this.messagestr = message.ToString().Remove(0, 8);
                // For example, "How are you?" becomes "howareyou", so the reply is looked up in
                // howareyou.txt relative to the working directory; spacing, punctuation and case
                // don't matter.
                this.compiledmsg = StripPunctuation(messagestr).ToLower();
                
                Console.WriteLine(message.Author + " Said " + messagestr);
                if (File.Exists(compiledmsg.ToLower() + ".txt"))
                {
                    await message.Channel.SendMessageAsync(File.ReadAllText(compiledmsg + ".txt"));
                }
                else
                {
                    await message.Channel.SendMessageAsync("I don't know what '" + messagestr + "' Means. Tell me by typing how you'd respond to that message with a % in front of it!");
                    await message.Channel.SendMessageAsync("Example for 'How are you?': %I'm great today, thanks!");

                }

            }
            // Writes to the key of the most recent trigger, so it also replaces an existing
            // answer; the file is overwritten, not appended.
            if (message.Content.StartsWith("%") && compiledmsg != null)
            {
                string definition = message.ToString().Remove(0, 1);
                
                StreamWriter file = new StreamWriter(compiledmsg + ".txt");
                file.WriteLine(definition);
                file.Close();
                await message.Channel.SendMessageAsync("Alright, I'll respond with " + definition + " when someone says " + messagestr + " to me from now on.");
            }
            if (message.Content.Equals("!help"))
            {
                await message.Channel.SendMessageAsync("Fuck off, cunt.");
            }
            if (message.Content.Equals("!realhelp"))
            {
                await message.Channel.SendMessageAsync("`VELVINOR V. 1.1`");
                await message.Channel.SendMessageAsync("Made by (you guessed it!) Elvovik");
                await message.Channel.SendMessageAsync("Next planned feature: Multiuser support and moods!");
                await message.Channel.SendMessageAsync("P.S. Fuck off, cunt.");
            }
        }

        public static string StripPunctuation(string s)
        {
            // Whitespace is removed first, so multi-word input collapses into one token.
            s = Regex.Replace(s, @"\s", "");
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                if (!Char.IsPunctuation(c))
                    sb.Append(c);
            }
            return sb.ToString();
        }
        private static Task Logger(LogMessage lmsg)
        {
            var OriginalColor = Console.ForegroundColor;
            // Severities not listed keep the current color.
            switch (lmsg.Severity)
            {
                case LogSeverity.Critical:
                case LogSeverity.Error:
                    Console.ForegroundColor = ConsoleColor.Red;
                    break;
                case LogSeverity.Warning:
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    break;
                case LogSeverity.Info:
                    Console.ForegroundColor = ConsoleColor.White;
                    break;
                case LogSeverity.Verbose:
                case LogSeverity.Debug:
                    Console.ForegroundColor = ConsoleColor.DarkGray;
                    break;
            }

            // The timestamp is left-aligned in 19 columns and the severity right-aligned in 8; the
            // exception part is empty when none is attached.
            string text = $"{DateTime.Now,-19} [{lmsg.Severity,8}] {lmsg.Source}: {lmsg.Message}: {lmsg.Exception}";
            Console.WriteLine(text);
            File.AppendAllText(AppDomain.CurrentDomain.BaseDirectory + "log.txt", text + Environment.NewLine);
            // Restoring the color keeps later console output unaffected.
            Console.ForegroundColor = OriginalColor;
            return Task.CompletedTask;
        }

    }
}
