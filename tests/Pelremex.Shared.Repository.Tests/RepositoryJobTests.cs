/*
 * Checks each operation of IRepository end to end through FakeServer. Most tests build a server
 * with a canned reply, resolve the repository through the library's registration, make one call,
 * and then assert on two things: what the server recorded (method, URL, body, multipart parts,
 * headers) and what the result wrapper holds. Together the tests cover reading and sending JSON,
 * multipart upload, raw sends with any method, choosing the base address, authorization,
 * Accept-Language, the request hook, and source-generated JSON contexts.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;

namespace Pelremex.Shared.Repository.Tests;

/// <summary>
/// One test a job of IRepository, registered and resolved as an app does.
/// </summary>
public partial class RepositoryJobTests
{
    [Fact]
    public async Task Get_ReadsCamelCaseJsonFromBasePlusRelativeUrl()
    {
        var server = FakeServer.Replying("""{"id":7,"name":"Ventas"}""");

        var result = await server.Repository().Get<Group>("api/groups/7");

        Assert.Equal(HttpMethod.Get, server.Request!.Method);
        Assert.Equal("http://host/base/api/groups/7", server.Request.RequestUri!.ToString());
        Assert.True(result.IsSuccess);
        Assert.Equal(new Group(7, "Ventas"), result.Response);
    }

    [Theory]
    [InlineData("POST")]
    [InlineData("PUT")]
    [InlineData("PATCH")]
    public async Task UntypedSend_SendsJsonBody_AndLeavesNonJsonReplyUnread(string method)
    {
        var server = FakeServer.Replying("hecho", "text/plain");
        var repository = server.Repository();
        var data = new Group(1, "Ventas");

        // Each row runs the untyped overload of one method, which sends a body but names no reply
        // type.
        var result = method switch
        {
            "POST" => await repository.Post("api/groups", data),
            "PUT" => await repository.Put("api/groups", data),
            _ => await repository.Patch("api/groups", data)
        };

        Assert.Equal(method, server.Request!.Method.Method);
        // The body is serialized in camelCase, in the same shape the typed read accepts.
        Assert.Equal("""{"id":1,"name":"Ventas"}""", server.Body);
        Assert.False(result.Error);
        // The server answered 200 with text "hecho"; the untyped call counts it as success yet
        // leaves Response null.
        Assert.Null(result.Response);
    }

    [Theory]
    [InlineData("POST")]
    [InlineData("PUT")]
    [InlineData("PATCH")]
    public async Task TypedSend_SendsJsonBody_AndReadsTypedReply(string method)
    {
        var server = FakeServer.Replying("""{"id":2,"name":"Compras"}""");
        var repository = server.Repository();
        var data = new Group(0, "Compras");

        var result = method switch
        {
            "POST" => await repository.Post<Group, Group>("api/groups", data),
            "PUT" => await repository.Put<Group, Group>("api/groups/2", data),
            _ => await repository.Patch<Group, Group>("api/groups/2", data)
        };

        Assert.Equal(method, server.Request!.Method.Method);
        // An Id of 0 is still written rather than left out, so the body matches the record
        // exactly.
        Assert.Equal("""{"id":0,"name":"Compras"}""", server.Body);
        Assert.Equal(new Group(2, "Compras"), result.Response);
    }

    [Fact]
    public async Task Delete_UntypedLeavesReplyUnread_TypedReadsIt()
    {
        var server = FakeServer.Replying("""{"id":3,"name":"Compras"}""");
        var repository = server.Repository();

        var untyped = await repository.Delete("api/groups/3");
        Assert.Equal(HttpMethod.Delete, server.Request!.Method);
        Assert.False(untyped.Error);
        Assert.Null(untyped.Response);

        var typed = await repository.Delete<Group>("api/groups/3");
        Assert.Equal(HttpMethod.Delete, server.Request!.Method);
        Assert.Equal(new Group(3, "Compras"), typed.Response);
    }

    [Fact]
    public async Task Upload_SendsOnePartPerFileAndPerField()
    {
        var server = FakeServer.Replying("""{"id":1,"name":"subido"}""");
        var repository = server.Repository();
        List<IBrowserFile> files = [new TextFile("a.txt", "text/plain", "uno"), new TextFile("b.csv", "text/csv", "dos")];

        // The fields include a null value, to show how a missing text value is sent.
        var posted = await repository.Post<Group>(
            "api/files", files, fieldName: "docs", fields: new Dictionary<string, string?> { ["group"] = "7", ["note"] = null });

        Assert.Equal(HttpMethod.Post, server.Request!.Method);
        // Text fields come first, in dictionary order, then one part per file under the shared
        // field name; null becomes an empty text/plain part, and each file keeps its own content
        // type.
        Assert.Equal(["group||text/plain|7", "note||text/plain|", "docs|a.txt|text/plain|uno", "docs|b.csv|text/csv|dos"], server.Parts);
        Assert.Equal(new Group(1, "subido"), posted.Response);

        server.Parts.Clear();
        await repository.Put<Group>("api/files", [files[0]], fieldName: " ");

        Assert.Equal(HttpMethod.Put, server.Request!.Method);
        Assert.Equal(["files|a.txt|text/plain|uno"], server.Parts);
    }

    [Fact]
    public async Task Send_SendsGivenContentAsIs_WithAnyMethod()
    {
        var server = FakeServer.Replying("""{"id":4,"name":"Informe"}""");
        var content = new StringContent("<x/>", Encoding.UTF8, "application/xml");

        // A nonstandard method and ready-made XML content go out unchanged; Assert.Same proves the
        // content object itself is sent.
        var result = await server.Repository().Send<Group>(new HttpMethod("REPORT"), "api/report", content);

        Assert.Equal("REPORT", server.Request!.Method.Method);
        Assert.Same(content, server.Request.Content);
        Assert.Equal("<x/>", server.Body);
        Assert.Equal(new Group(4, "Informe"), result.Response);
    }

    [Theory]
    [InlineData(true, "http://prod/api/x")]
    [InlineData(false, "http://dev/api/x")]
    public async Task AddFromClientSetting_PicksAddressByEnvironment(bool production, string expected)
    {
        var server = FakeServer.Replying("1");
        var setting = new ClientSetting
        {
            EnvironmentProduction = production,
            Address = { Production = "http://prod/", Development = "http://dev/" }
        };

        await server.Repository(services => services.AddPelremexRepository(setting)).Get<int>("api/x");

        Assert.Equal(expected, server.Request!.RequestUri!.ToString());
    }

    [Fact]
    public void Add_RejectsMissingBlankOrNonHttpBaseUrl()
    {
        var server = FakeServer.Replying("1");
        // Production is chosen but only the development address is set, which throws
        // InvalidOperationException once the repository is resolved.
        var noProduction = new ClientSetting { EnvironmentProduction = true, Address = { Development = "http://dev/" } };

        Assert.Throws<InvalidOperationException>(() => server.Repository(services => services.AddPelremexRepository(noProduction)));
        // A blank base and a non-HTTP base are both rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => server.Repository(services => services.AddPelremexRepository(" ")));
        Assert.Throws<ArgumentException>(() => server.Repository(services => services.AddPelremexRepository("ftp://host/")));
    }

    [Theory]
    [InlineData(null, "abc", "Bearer abc")]
    [InlineData("Token", "abc", "Token abc")]
    [InlineData(null, " ", null)]
    public async Task TokenProvider_SetsAuthorizationWithScheme(string? scheme, string token, string? expected)
    {
        var server = FakeServer.Replying("1");

        await server.Repository(services => services
                .AddSingleton<IRepositoryTokenProvider>(new FixedToken(token))
                .AddPelremexRepository(FakeServer.BaseUrl, options => options.AuthorizationScheme = scheme ?? options.AuthorizationScheme))
            .Get<int>("api/x");

        Assert.Equal(expected, server.Request!.Headers.Authorization?.ToString());
    }

    [Theory]
    [InlineData("fr-FR", "es-ES", "de-DE", "fr-FR")]
    [InlineData(null, "es-ES", "de-DE", "es-ES")]
    [InlineData(null, null, "de-DE", "de-DE")]
    [InlineData(null, null, "", "en")]
    public async Task AcceptLanguage_IsCallsElseDefaultElseUiCulture(string? language, string? defaultLanguage, string uiCulture, string expected)
    {
        var server = FakeServer.Replying("1");
        var previous = CultureInfo.CurrentUICulture;
        // CurrentUICulture is ambient state, so it is set only for this call and restored in
        // finally so other tests are not affected.
        CultureInfo.CurrentUICulture = new CultureInfo(uiCulture);
        try
        {
            await server.Repository(options => options.DefaultLanguage = defaultLanguage).Get<int>("api/x", language);
        }
        finally
        {
            CultureInfo.CurrentUICulture = previous;
        }

        Assert.Equal(expected, server.Request!.Headers.AcceptLanguage.Single().Value);
    }

    [Fact]
    public async Task ConfigureRequest_RunsLastAndOverridesHeaders()
    {
        var server = FakeServer.Replying("1");

        // The hook runs after the repository has set its own headers: "es" from the call becomes
        // "pt" and the token's "Bearer abc" becomes "Basic xyz".
        await server.Repository(services => services
                .AddSingleton<IRepositoryTokenProvider>(new FixedToken("abc"))
                .AddPelremexRepository(FakeServer.BaseUrl, options => options.ConfigureRequest = request =>
                {
                    request.Headers.Add("Tenant", "7");
                    request.Headers.AcceptLanguage.Clear();
                    request.Headers.AcceptLanguage.ParseAdd("pt");
                    request.Headers.Authorization = new("Basic", "xyz");
                }))
            .Get<int>("api/x", "es");

        Assert.Equal("7", server.Request!.Headers.GetValues("Tenant").Single());
        Assert.Equal("pt", server.Request.Headers.AcceptLanguage.Single().Value);
        Assert.Equal("Basic xyz", server.Request.Headers.Authorization?.ToString());
    }

    /// <summary>
    /// The record is public and nested so LabelledContext can generate its metadata.
    /// </summary>
    public record Labelled(string Label);

    [JsonSerializable(typeof(Labelled))]
    internal partial class LabelledContext : JsonSerializerContext;

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task UseJsonContext_ServesItsTypesFirst_OthersThroughFallback(bool resolverAlreadyInChain)
    {
        // One reply fits both types: Labelled reads only "label", while Group reads "id" and
        // "name" and skips the rest.
        var server = FakeServer.Replying("""{"label":"contexto","id":5,"name":"reflexión"}""");
        RepositoryOptions? registered = null;
        var repository = server.Repository(options =>
        {
            if (resolverAlreadyInChain)
            {
                options.JsonSerializerOptions.TypeInfoResolverChain.Add(new DefaultJsonTypeInfoResolver());
            }

            registered = options.UseJsonContext(LabelledContext.Default);
        });

        var labelled = await repository.Post<Labelled, Labelled>("api/x", new Labelled("Ventas"));
        // Output from the context is camelCase too, like the reflection path.
        Assert.Equal("""{"label":"Ventas"}""", server.Body);
        Assert.Equal("contexto", labelled.Response!.Label);
        // For both rows, metadata for Labelled comes from the context rather than from reflection.
        Assert.Same(LabelledContext.Default, registered!.JsonSerializerOptions.GetTypeInfo(typeof(Labelled)).OriginatingResolver);

        // Group is not in the context, so it is served by the fallback resolver in both rows,
        // including when the test added none.
        var group = await repository.Get<Group>("api/x");
        Assert.Equal(new Group(5, "reflexión"), group.Response);
    }
}
