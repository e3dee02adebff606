// Does what a Blazor app does with the library: registers an HttpClient and the repository from a
// ClientSetting, then calls the back end (by default the stand-in in stubs/BackEnd).
using System.Text;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using Pelremex.Shared.Repository;

// Only the development address is set; the first command-line argument, when given, replaces the
// local default so the example can call another server.
var clientSetting = new ClientSetting
{
    Address = { Development = args.Length > 0 ? args[0] : "http://localhost:5080/" }
};

var services = new ServiceCollection();
// The repository is resolved from this same container, so an HttpClient has to be registered next
// to it; it is scoped, as in a Blazor app.
services.AddScoped(_ => new HttpClient());
services.AddPelremexRepository(clientSetting);

using var provider = services.BuildServiceProvider();
// The scoped HttpClient and whatever is built on it are resolved inside this scope, which is
// disposed when the program ends.
using var scope = provider.CreateScope();
var repository = scope.ServiceProvider.GetRequiredService<IRepository>();

Group? first = null;
foreach (var name in new[] { "Ventas", "Compras" })
{
    var created = await repository.Post<GroupInput, Group>("api/groups", new GroupInput(name));
    // ??= assigns only while first is still null, so first is the first group the server created;
    // if "Ventas" fails and "Compras" succeeds, first is "Compras".
    first ??= created.Response;
    Print("Creado", created);
}

// A blank name shows the error path: Print writes the status code and ErrorMessage instead of a
// group.
Print("Nombre vacío", await repository.Post<GroupInput, Group>("api/groups", new GroupInput("")));
Print("Grupos", await repository.Get<List<Group>>("api/groups"), groups => string.Join(", ", groups));

// If no post created a group, there is nothing to rename, upload against or delete, so the program
// exits with code 1.
if (first is null)
{
    return 1;
}

Print("Renombrado", await repository.Put<GroupInput, Group>($"api/groups/{first.Id}", new GroupInput("Ventas Norte")));

List<IBrowserFile> files =
[
    new MemoryBrowserFile("notas.txt", "text/plain", Encoding.UTF8.GetBytes("Hola desde el ejemplo")),
    new MemoryBrowserFile("datos.bin", "application/octet-stream", [1, 2, 3, 4, 5])
];
// Each file is sent as a multipart part named "documents", with a separate "group" text field that
// carries the created group's id.
var upload = await repository.Post<UploadResult>(
    "api/files", files, fieldName: "documents", fields: new Dictionary<string, string?> { ["group"] = first.Id.ToString() });
Print("Subida", upload, result => string.Join(", ", result.Files.Select(f => $"{f.FileName} ({f.Size} bytes)")) +
                                 $"; campos: {string.Join(", ", result.Fields)}");

Print("Borrado", await repository.Delete($"api/groups/{first.Id}"));
// After the delete, this read is expected to fail, so it prints the not-found status and its
// message.
Print("Tras borrar", await repository.Get<Group>($"api/groups/{first.Id}"));
return 0;

// Prints the numeric status, then ErrorMessage on error; otherwise it applies format when one is
// given and Response is not null, and falls back to the response's own ToString, where null prints
// nothing.
static void Print<T>(string label, HttpResponseWrapper<T> result, Func<T, string>? format = null) =>
    Console.WriteLine($"{label}: {(int)result.HttpResponseMessage.StatusCode} " + (result.Error
        ? result.ErrorMessage
        : format != null && result.Response != null ? format(result.Response) : result.Response));

record Group(int Id, string Name);

record GroupInput(string Name);

record UploadResult(List<UploadedFile> Files, Dictionary<string, string> Fields);

record UploadedFile(string FieldName, string FileName, long Size, string ContentType);

/// <summary>
/// Stands in for the file that Blazor's InputFile hands in, over bytes in memory.
/// </summary>
sealed class MemoryBrowserFile(string name, string contentType, byte[] bytes) : IBrowserFile
{
    public string Name => name;

    /// <summary>
    /// The time is taken once when the file object is built, so repeated reads return the same
    /// value.
    /// </summary>
    public DateTimeOffset LastModified { get; } = DateTimeOffset.Now;

    public long Size => bytes.Length;

    public string ContentType => contentType;

    /// <summary>
    /// Every call returns a new stream over the same array, so the file can be read more than once;
    /// maxAllowedSize is not checked.
    /// </summary>
    public Stream OpenReadStream(long maxAllowedSize = 512000, CancellationToken cancellationToken = default) =>
        new MemoryStream(bytes);
}
