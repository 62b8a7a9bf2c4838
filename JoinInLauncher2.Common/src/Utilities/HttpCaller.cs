/*
 * Sends GET requests through one HttpClient shared by every instance and appends any queued query
 * parameters. The response body is cloned so that the returned stream outlives the HTTP response.
 */
using System.Diagnostics.CodeAnalysis;
using JoinInLauncher2.Common.ExtensionClasses;

namespace JoinInLauncher2.Common.Utilities;

[ExcludeFromCodeCoverage]
public class HttpCaller : IHttpCaller
{
  /// <summary>
  /// Static so that connections are pooled across instances; a pooled connection is replaced after
  /// ten minutes.
  /// </summary>
  private static readonly HttpClient client = InitializeClient();
  private readonly Dictionary<string, string> requestParameters = new();

  private static HttpClient InitializeClient()
  {
    var socketHandler = new SocketsHttpHandler
    {
      ConnectTimeout = TimeSpan.FromMinutes(1),
      PooledConnectionLifetime = TimeSpan.FromMinutes(10)
    };

    return new HttpClient(socketHandler);
  }

  /// <summary>
  /// Example: "/a" with window_name=SA becomes "/a?window_name=SA", and a URL that already has '?'
  /// gets "&amp;window_name=SA" instead. Values are appended without escaping. Parameters are
  /// cleared before the request runs, and a method other than GET throws inside the task.
  /// </summary>
  public Task<Stream> SendRequest(HttpRequestMethod method, string url)
  {
    var finalUrl = url;
    var isFirst = !url.Contains('?');

    foreach (var parameter in requestParameters)
    {
      finalUrl += isFirst ? "?" : "&";
      isFirst = false;
      finalUrl += $"{parameter.Key}={parameter.Value}";
    }

    requestParameters.Clear();

    var requestTask = Task.Factory.StartNew(() =>
    {
      Task<Stream> getTask = method switch
      {
        HttpRequestMethod.GET => client.GetStreamAsync(finalUrl),
        _ => throw new ArgumentException("Unexpected http method request")
      };

      getTask.Wait();
      using var responseStream = getTask.Result;
      return responseStream.CloneStream();
    });

    return requestTask;
  }

  /// <summary>
  /// A repeated key replaces the earlier value; returns this so calls can be chained.
  /// </summary>
  public IHttpCaller AddRequestParameter(string key, string value)
  {
    requestParameters[key] = value;
    return this;
  }
}
