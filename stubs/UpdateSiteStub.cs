/*
 * Stands in for the update site, https://updates.example/, that UpdateService reads: it answers
 * GET requests with the file at the same relative path under the folder it is given (so
 * aplikasi/release.json and aplikasi/<installer> are whatever the folder holds), and 404 for
 * anything missing or outside that folder. Hand it to an HttpClient passed to UpdateService.
 */
using System.IO;
using System.Net;
using System.Net.Http;

namespace Meldevio.Stubs;

public sealed class UpdateSiteStub : HttpMessageHandler
{
    private readonly string _root;

    public UpdateSiteStub(string root) => _root = Path.GetFullPath(root);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var relative = Uri.UnescapeDataString(request.RequestUri!.AbsolutePath).TrimStart('/');
        var path = Path.GetFullPath(Path.Combine(_root, relative));
        var inside = path.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        // UpdateService checks the URI the response came from, as a real handler reports it.
        var response = new HttpResponseMessage(
            request.Method != HttpMethod.Get ? HttpStatusCode.MethodNotAllowed
            : inside && File.Exists(path) ? HttpStatusCode.OK
            : HttpStatusCode.NotFound) { RequestMessage = request };
        if (response.StatusCode == HttpStatusCode.OK)
            response.Content = new StreamContent(File.OpenRead(path));
        return Task.FromResult(response);
    }
}
