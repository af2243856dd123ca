using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PRISAREN.Ai.Installation.Tests
{
    public class RuleTests
    {
        [Fact]
        public void JsonConfig_JsoncEditsKeepCommentsAndLayout()
        {
            const string text = "{\n  // servers\n  \"mcp\": { /* none yet */ },\n  \"instructions\": [\"a.md\",], // trailing comma\n}\n";
            var edit = JsonConfig.SetTracked(text, new JObject { ["url"] = "u" }, "mcp", "prisaren");
            var item = JsonConfig.InsertArrayItem(edit.Text, "b.md", "instructions");

            var bytes = Encoding.UTF8.GetBytes(edit.Text).ToList();
            bytes.RemoveRange(edit.InsertOffset, edit.InsertedBytes.Length);
            Assert.Equal(text, Encoding.UTF8.GetString(bytes.ToArray()));
            Assert.Equal("u", (string)JsonConfig.Get(item.Text, "mcp", "prisaren", "url"));
            Assert.Equal(new[] { "a.md", "b.md" }, JsonConfig.Get(item.Text, "instructions").ToObject<string[]>());
            Assert.Contains("// trailing comma", item.Text);
            Assert.Equal(text, JsonConfig.Set(text, null, "missing"));
            Assert.Throws<InvalidDataException>(() => JsonConfig.Set("{\"a\":1,\"a\":2}", 1, "b"));
            Assert.Throws<InvalidDataException>(() => JsonConfig.InsertArrayItem(text, "c.md", "other"));
        }

        [Fact]
        public void DshConfig_InsertsAndRemovesOnlyItsOwnEntry()
        {
            string entry = DshConfig.Entry("/h/.dsh/plugins/prisaren-ai", "/s/connection.json");
            const string block = "# mine\n- insert: [{ id: other }]\n";
            string inserted = DshConfig.Insert(block, entry).Text;
            string flow = DshConfig.Insert("[ {id: other} ] # list\n", entry).Text;

            Assert.Contains("file:///h/.dsh/plugins/prisaren-ai/index.js", inserted);
            Assert.Throws<InvalidDataException>(() => DshConfig.Insert(inserted, entry));
            Assert.Equal(block.Trim(), DshConfig.Remove(inserted, entry).Trim());
            string flowRemoved = DshConfig.Remove(flow, entry);
            Assert.DoesNotContain("prisaren", flowRemoved);
            Assert.StartsWith("[ {id: other}", flowRemoved);
            Assert.EndsWith("] # list\n", flowRemoved);
            Assert.Throws<InvalidDataException>(() => DshConfig.Remove(inserted.Replace("connection.json", "other.json"), entry));
            Assert.Throws<InvalidDataException>(() => DshConfig.Insert("key: value\n", entry));
            Assert.True(DshConfig.IsEmpty(DshConfig.Remove(DshConfig.Insert("", entry).Text, entry)));
            Assert.False(DshConfig.IsEmpty(block));
        }

        [Fact]
        public void FileTransaction_CrashedCommitIsRecoveredOnTheNextOperation()
        {
            using (var home = new Home())
            {
                string state = home.Installation.StateDirectory, first = home["a.txt"], second = home["b.txt"];
                File.WriteAllText(first, "a0");
                var transaction = new FileTransaction(state);
                transaction.Text(first, "a1");
                transaction.Text(second, "b1");
                byte[] journal = null;
                // The process "dies" after the first write: keep the journal and the half-written state.
                Assert.Throws<IOException>(() => transaction.Commit(index =>
                {
                    if (index == 0) { journal = File.ReadAllBytes(Path.Combine(state, "transaction.json")); throw new IOException("crash"); }
                }));
                File.WriteAllBytes(Path.Combine(state, "transaction.json"), journal);
                File.WriteAllText(first, "a1");

                Assert.Null(home.Installation.VerifiedRuntimeDirectory());
                Assert.Equal("a0", File.ReadAllText(first));
                Assert.False(File.Exists(second));
                Assert.False(File.Exists(Path.Combine(state, "transaction.json")));
            }
        }

        [Fact]
        public void McpUrlReservation_ReportsNotWindowsHere()
        {
            string prefix = McpUrlReservation.UrlPrefixFor(McpUrlReservation.DefaultMcpPort);
            var ensured = McpUrlReservation.Ensure(prefix);
            var removed = McpUrlReservation.Remove(prefix);

            Assert.Equal("http://127.0.0.1:7391/mcp/", prefix);
            Assert.Equal(McpUrlReservation.ReservationStatus.NotWindows, ensured.Status);
            Assert.Null(ensured.Detail);
            Assert.Equal(McpUrlReservation.Removal.NotReserved, removed.Status);
            Assert.ThrowsAny<System.ArgumentException>(() => McpUrlReservation.Ensure("http://+:7391/mcp/"));
        }
    }
}
