/*
 * Writes three records to a throwaway LocalStorage folder, prints one page of them and deletes the
 * folder. It then starts a named-pipe server whose handler echoes each request with a prefix,
 * sends one message through a client and stops the server.
 */
using System.Text;
using Braritro.Shared.Pipes;
using Braritro.Shared.Storages;

var folder = Path.Combine(Path.GetTempPath(), "braritro-example-" + Guid.NewGuid().ToString("N"));
using (var storage = new LocalStorage<Note>(folder, 128))
{
    foreach (var text in new[] { "first", "second", "third" })
        storage.Add(new Note { Text = text });

    var page = storage.ReadPage(1, 2, null!);
    Console.WriteLine($"page {page.Page} of {page.Pages}, {page.TotalItems} records:");
    foreach (var note in page.Items)
        Console.WriteLine($"  {note.Id}: {note.Text}");
}
// This runs after the using block has disposed the storage, and it removes everything the storage
// wrote.
Directory.Delete(folder, true);

var pipeName = "braritro-example-" + Guid.NewGuid().ToString("N");
var server = new PipeMessageServer(pipeName, (source, param, request, response) =>
    response.AddRange(Encoding.UTF8.GetBytes("echo: " + Encoding.UTF8.GetString(request))));
server.WaitCreate(5000);

var client = new PipeMessageClient(".", pipeName);
if (client.Send(Encoding.UTF8.GetBytes("hello"), 5000))
    Console.WriteLine($"pipe response: {Encoding.UTF8.GetString(client.Response!)}");
server.Stop();

public class Note
{
    [FastIndex(0)] public long Id { get; set; }
    [FastIndex(1)] public string? Text { get; set; }
}
