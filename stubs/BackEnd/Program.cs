// Stand-in for the real back end server, which can't be had here: a minimal API that keeps groups in
// memory and answers the endpoints the library's callers use, with ProblemDetails and
// ValidationProblem error replies and multipart uploads. It listens where --urls tells it.
var app = WebApplication.CreateBuilder(args).Build();

var groups = new SortedDictionary<int, Group>();
var nextId = 0;

var api = app.MapGroup("api/groups");

api.MapGet("", () =>
{
    lock (groups)
    {
        return Results.Ok(groups.Values.ToList());
    }
});

api.MapGet("{id:int}", (int id) =>
{
    lock (groups)
    {
        return groups.TryGetValue(id, out var group) ? Results.Ok(group) : NotFound(id);
    }
});

api.MapPost("", (GroupInput input) =>
{
    if (string.IsNullOrWhiteSpace(input.Name))
    {
        return BlankName();
    }

    lock (groups)
    {
        var group = new Group(++nextId, input.Name.Trim());
        groups.Add(group.Id, group);
        return Results.Created($"/api/groups/{group.Id}", group);
    }
});

// PUT and PATCH both rename the group.
api.MapMethods("{id:int}", [HttpMethods.Put, HttpMethods.Patch], (int id, GroupInput input) =>
{
    if (string.IsNullOrWhiteSpace(input.Name))
    {
        return BlankName();
    }

    lock (groups)
    {
        if (!groups.ContainsKey(id))
        {
            return NotFound(id);
        }

        var group = groups[id] = new Group(id, input.Name.Trim());
        return Results.Ok(group);
    }
});

api.MapDelete("{id:int}", (int id) =>
{
    lock (groups)
    {
        return groups.Remove(id) ? Results.NoContent() : NotFound(id);
    }
});

// Reports each file and text field as it was received.
app.MapMethods("api/files", [HttpMethods.Post, HttpMethods.Put], async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    return Results.Ok(new
    {
        Files = form.Files.Select(file => new { FieldName = file.Name, file.FileName, Size = file.Length, file.ContentType }),
        Fields = form.ToDictionary(field => field.Key, field => field.Value.ToString())
    });
});

app.Run();

static IResult NotFound(int id) =>
    Results.Problem(detail: $"No existe el grupo con id {id}.", statusCode: StatusCodes.Status404NotFound);

static IResult BlankName() =>
    Results.ValidationProblem(new Dictionary<string, string[]> { ["name"] = ["El nombre del grupo es obligatorio."] });

record Group(int Id, string Name);

record GroupInput(string? Name);
