/*
 * Integration tests that start the stub chat service once per test class, then run the built
 * console program as a child process with piped UTF-8 input and CHAT_API_URL pointed at that
 * service. The fixture is built first, so BaseUrl is known before any test runs. Each test
 * launches a fresh program and checks that expected text appears in order in its output. The
 * stub's replies state how many messages arrived, which shows how much history each request
 * carried.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace BailianDeepSeekDemo.Tests
{
    /// <summary>
    /// Starts the stand-in from stubs/ChatServiceStub on a free loopback port, once for all tests.
    /// </summary>
    public sealed class ChatServiceStubFixture : IDisposable
    {
        public string BaseUrl { get; }
        private readonly Process _stub;

        public ChatServiceStubFixture()
        {
            // Binding port 0 lets the operating system pick a free loopback port, which is read
            // and released for the stub to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}";
            _stub = Process.Start(ConsoleChatTests.Dotnet("ChatServiceStub.dll", port.ToString()));
            // The stand-in prints one line once it listens.
            Assert.Contains("listening", _stub.StandardOutput.ReadLine());
        }

        /// <summary>
        /// The stub loops forever, so it has to be killed.
        /// </summary>
        public void Dispose() => _stub.Kill();
    }

    /// <summary>
    /// Runs the built console program as a user does: lines on standard input, CHAT_API_URL at the stand-in.
    /// </summary>
    public class ConsoleChatTests : IClassFixture<ChatServiceStubFixture>
    {
        private const string ChatPath = "/compatible-mode/v1/chat/completions";
        private readonly ChatServiceStubFixture _service;

        public ConsoleChatTests(ChatServiceStubFixture service) => _service = service;

        internal static ProcessStartInfo Dotnet(string dll, string argument = "")
        {
            return new ProcessStartInfo("dotnet", $"{Path.Combine(AppContext.BaseDirectory, dll)} {argument}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = Encoding.UTF8,
            };
        }

        private string Chat(string path, string input)
        {
            var info = Dotnet("BailianDeepSeekDemo.dll");
            info.Environment["CHAT_API_URL"] = _service.BaseUrl + path;
            using var program = Process.Start(info);
            // Closing input gives the program end of input after the last line.
            program.StandardInput.Write(input);
            program.StandardInput.Close();
            // Reading starts before waiting so a full output pipe cannot stall the child.
            var output = program.StandardOutput.ReadToEndAsync();
            bool ended = program.WaitForExit(30000);
            if (!ended) program.Kill();
            Assert.True(ended, "the program did not end");
            return output.Result;
        }

        private static void InOrder(string output, params string[] parts)
        {
            // Each search starts past the previous match, so "a","b" passes on "xaxb" but fails on
            // "bxa".
            int at = 0;
            foreach (var part in parts)
            {
                int found = output.IndexOf(part, at, StringComparison.Ordinal);
                Assert.True(found >= 0, $"missing \"{part}\" in order in:\n{output}");
                at = found + part.Length;
            }
        }

        [Fact]
        public void ChatCarriesTheHistoryAndEndsOnExit()
        {
            // The blank line draws the prompt. The first message arrives as 2, and the next as 4:
            // the earlier pair plus the reply and the new line. The padded " Exit " ends the
            // session, so no request of 6 follows.
            var output = Chat(ChatPath, "\n你好\n还在吗\n Exit \n还在吗\n");
            InOrder(output, "请输入有效内容", "早濑优香：收到2条消息：你好", "早濑优香：收到4条消息：还在吗", "再见！");
            Assert.DoesNotContain("收到6条消息", output);
        }

        [Fact]
        public void ResetStartsTheHistoryOverWithTheInstruction()
        {
            var output = Chat(ChatPath, "你好\n RESET \n再见\nexit\n");
            // After RESET the count falls back to 2.
            InOrder(output, "收到2条消息：你好", "已重置对话历史，开始新的对话", "收到2条消息：再见", "再见！");
        }

        [Fact]
        public void FailedRequestPrintsTheErrorAndEndsTheProgram()
        {
            // The wrong path makes the stub answer 404.
            var output = Chat("/wrong/path", "你好\n你好\n");
            InOrder(output, "早濑优香：发生异常: API请求失败: NotFound", "程序错误：API请求失败: NotFound");
            Assert.DoesNotContain("再见！", output);
        }

        [Fact]
        public void EndOfInputEndsTheProgram()
        {
            // Input ends without an exit line.
            var output = Chat(ChatPath, "你好\n");
            InOrder(output, "收到2条消息：你好", "再见！");
            Assert.DoesNotContain("请输入有效内容", output);
        }
    }
}
