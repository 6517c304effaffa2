// Stand-in for the Telegram Bot API server: serves sendMessage on 127.0.0.1 at the port given,
// by default that of urlPrefix in src/App.config, prints each message and answers as the Bot API.
using System;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TelegramApi
{
    class Program
    {
        private static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + (args.Length > 0 ? args[0] : "8081") + "/");
            listener.Start();
            int messageId = 0;
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string chatId = context.Request.QueryString["chat_id"];
                string text = context.Request.QueryString["text"];
                object answer = new { ok = false, error_code = 404, description = "Not Found" };
                // Any token is accepted and only query parameters are read, while the Bot API
                // rejects an unknown token with 401 and also takes a POST body.
                if (!Regex.IsMatch(context.Request.Url.AbsolutePath, "^/bot[^/]+/sendMessage$"))
                    context.Response.StatusCode = 404;
                else if (string.IsNullOrEmpty(chatId) || string.IsNullOrEmpty(text))
                {
                    context.Response.StatusCode = 400;
                    answer = new { ok = false, error_code = 400, description = "Bad Request: chat_id and text must not be empty" };
                }
                else
                {
                    Console.WriteLine("chat " + chatId + ": " + text);
                    answer = new { ok = true, result = new { message_id = ++messageId, chat = new { id = chatId }, text = text } };
                }
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer)));
                context.Response.Close();
            }
        }
    }
}
