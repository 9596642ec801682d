/*
 * Sends JSON requests to a remote API through one shared static HttpClient and turns each response
 * into a stream or null. The verb helpers all route through SendRequestAsync, which adds app
 * headers, keeps recent requests and responses in a bounded list, and reports failures through
 * overridable On* methods that raise static events. Authentication lives on the shared client, so
 * Authenticate and ClearAuthentication affect every derived client at once. On 401 or 403 one
 * caller runs TryRefreshingToken while concurrent callers wait, and then each of them retries
 * once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Serilog;
using Exception = System.Exception;
using Path = System.IO.Path;
using Task = System.Threading.Tasks.Task;

namespace Galnovik.Api.Client {
	public abstract class ApiClientBase {
		protected ApiClientBase() { }

		/// <summary>
		/// Chosen on each read, so changing PROD affects the next request. GALNOVIK_API_URL, when
		/// set, replaces both addresses.
		/// </summary>
		private static string apiBaseAddress => Environment.GetEnvironmentVariable("GALNOVIK_API_URL") ?? (PROD
			? "https://api.prod.service.example/2021_09/api"
			: "https://api.dev.service.example/2021_09/api");

		public static bool PROD { get; set; } = false;

		public static Models.Workouts.DeviceType DeviceType { get; set; } = Models.Workouts.DeviceType.DesktopApp;

		public static bool IsVR => DeviceType == Models.Workouts.DeviceType.Quest;

		public static string AppVersion { get; set; } = string.Empty;

		public static event EventHandler VersionCallback;

		protected virtual void OnVersionCallback() { VersionCallback?.Invoke(this, null); }

		/// <summary>
		/// Created once in the static constructor and shared by every instance, so default headers
		/// set on it apply to all requests from all subclasses.
		/// </summary>
		private static readonly HttpClient httpClient;

		private static string bearerToken;

		protected static string BearerToken => bearerToken;
		public static Dictionary<string, string> CustomHeaders = new Dictionary<string, string>();

		private static readonly List<IDisposable> httpToDispose = new List<IDisposable>();

		static ApiClientBase() {
			httpClient = new HttpClient();
			httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
		}

		protected void Authenticate(string bearerToken) {
			ApiClientBase.bearerToken = bearerToken;
			// The token goes into the shared default headers, so it is sent on every later request
			// until ClearAuthentication removes it.
			httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", ApiClientBase.bearerToken);
		}

		protected void ClearAuthentication() {
			bearerToken = null;
			httpClient.DefaultRequestHeaders.Authorization = null;
		}

		protected Task<Stream> GetAsync(string path, string content = null, bool combine = true) {
			return SendRequestAsync(path, content, HttpMethod.Get, combine, null, 0);
		}

		protected Task<Stream> PostAsync(string path, string content, bool combine = true, MultipartContent form = null) {
			return SendRequestAsync(path, content, HttpMethod.Post, combine, form, 0);
		}

		protected Task<Stream> PutAsync(string path, object content = null, bool combine = true, MultipartContent form = null) {
			return SendRequestAsync(path, content, HttpMethod.Put, combine, form, 0);
		}

		private async Task<Stream> SendRequestAsync(string path, object content, HttpMethod httpMethod, bool combine = true,
			MultipartContent form = null, int retry = 0) {
			try {
				// With combine true, path is joined to the base address read at this moment; with
				// combine false, path must already be an absolute URI.
				var request = new HttpRequestMessage {
					Method = httpMethod,
					RequestUri = new Uri(combine ? Path.Combine(apiBaseAddress, path) : path),
					Content = form
				};
				// Requests are tracked together with responses so the trimming below drops them in
				// the order they arrived.
				lock (httpToDispose) httpToDispose.Add(request);

				// A string body replaces any form passed in; content of any other type leaves
				// Content set to the form.
				if (content != null) {
					if (content is string stringContent) {
						request.Content = new StringContent(stringContent, System.Text.Encoding.UTF8, "application/json");
					}
				}

				request.Headers.Add("lb-app-version", AppVersion);
				request.Headers.Add("lb-src", DeviceType.ToString());
				// The offset is a TimeSpan string, for example "02:00:00" at UTC+2 or "-05:00:00"
				// at UTC-5.
				request.Headers.Add("lb-timeZoneOffset", new DateTimeOffset(System.DateTime.Now).Offset.ToString());
				foreach (var keyValuePair in CustomHeaders) {
					request.Headers.Add(keyValuePair.Key, keyValuePair.Value);
				}

				// On Quest the whole body is buffered before SendAsync returns; on other devices
				// it returns after the headers and the caller streams the body.
				var compOpt = IsVR ? HttpCompletionOption.ResponseContentRead : HttpCompletionOption.ResponseHeadersRead;
				var response = await httpClient.SendAsync(request, compOpt).ConfigureAwait(false);
				// Keeps at most 20 tracked objects: adding the 21st removes the oldest and leaves
				// 20. Removed objects are disposed only on Quest; on other devices they are just
				// dropped from the list.
				lock (httpToDispose) {
					httpToDispose.Add(response);
					while (httpToDispose.Count > 20) {
						if (DeviceType == Models.Workouts.DeviceType.Quest) {
							httpToDispose[0].Dispose();
						}

						httpToDispose.RemoveAt(0);
					}
				}

				if (response.IsSuccessStatusCode) { return await response.Content.ReadAsStreamAsync().ConfigureAwait(false); }

				// The 400 body is read as text and carried in a BadRequestException; after the
				// handlers run, the method returns null.
				if (response.StatusCode == System.Net.HttpStatusCode.BadRequest) {
					var bRContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
					OnBadRequest(new BadRequestException { content = bRContent });
				} else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
				           response.StatusCode == System.Net.HttpStatusCode.Forbidden) {
					// Only the first attempt (retry 0) may refresh, and only when a refresher is
					// set; the retry passes 1, so a second 401 or 403 takes the else branch.
					if (retry == 0 && TryRefreshingToken != null) {
						var lockFailed = false;
						// The flag, checked and set under the lock, picks exactly one caller to
						// refresh; every other caller gets lockFailed and waits.
						lock (refreshLock) {
							if (!refreshing) refreshing = true;
							else lockFailed = true;
						}

						if (!lockFailed) {
							try {
								await TryRefreshingToken();
								if (DeviceType != Models.Workouts.DeviceType.Quest) {
									OnVersionCallback();
								}
							} finally {
								lock (refreshLock) {
									refreshing = false;
								}
							}
						} else {
							// Waiting callers poll the flag under the lock until it clears, then
							// retry with whatever Authorization header the refresh left on the
							// shared client.
							while (lockFailed) {
								lock (refreshLock) {
									if (!refreshing) { lockFailed = false; }
								}
							}
						}

						return await SendRequestAsync(path, content, httpMethod, combine, form, 1);
					} else {
						// Authentication is removed from the shared client before AuthError is
						// raised, so handlers see no token.
						ClearAuthentication();
						OnAuthError(new System.Security.Authentication.AuthenticationException(
							$"API returned status code {(int) response.StatusCode}"));
					}
				} else {
					OnHttpFailResponse(new HttpFailResponse {
						Request = request,
						RequestContent = content,
						Response = response
					});
				}

				return null;
			} catch (Exception ex) {
				// Network errors, timeouts and cancellations are reported through OnHttpError and
				// become null; any other exception is logged and rethrown.
				if (ex is HttpRequestException || ex is System.Net.Sockets.SocketException || ex is TaskCanceledException ||
				    ex is TimeoutException) {
					OnHttpError(ex);
					return null;
				} else {
					Log.Error(ex, "API");
					throw;
				}
			}
		}

		/// <summary>
		/// Awaited only by the caller that wins the refresh flag; the retried request uses the
		/// shared client's headers as they stand afterwards.
		/// </summary>
		public static Func<Task> TryRefreshingToken;
		private static bool refreshing = false;
		private static object refreshLock = new object();

		public static event EventHandler<Exception> AuthError;

		protected virtual void OnAuthError(Exception ex) {
			Log.Error(ex, ex.Message);
			AuthError?.Invoke(this, ex);
		}

		public static event EventHandler<Exception> BadRequest;

		protected virtual void OnBadRequest(Exception ex) {
			// A BadRequestException goes to crash reporting with the response body attached as a
			// text file; any other exception is only logged.
			if (ex is BadRequestException brEx) {
				Crashes.TrackError(brEx, null,
					new[] {
						ErrorAttachmentLog.AttachmentWithText("BadRequest Content\n" + brEx.content, "BadRequestContent.json")
					});
			} else Log.Error(ex, ex.Message);
			BadRequest?.Invoke(this, ex);
		}

		public static event EventHandler<Exception> HttpError;

		protected virtual void OnHttpError(Exception ex) {
			Log.Error(ex, ex.Message);
			HttpError?.Invoke(this, ex);
		}

		public static event EventHandler<HttpFailResponse> HttpFailResponse;

		protected virtual void OnHttpFailResponse(HttpFailResponse ex) {
			HttpFailResponse?.Invoke(this, ex);
		}

		/// <summary>
		/// A null value gives a completed task with null; otherwise serialization runs on the
		/// thread pool.
		/// </summary>
		public static Task<string> SerializeJson(object value) {
			if (value == null) return Task.FromResult<string>(null);
			return Task.Run(() => JsonConvert.SerializeObject(value));
		}

		protected Task<T> DeserializeJson<T>(string value) where T : class {
			if (value == null) return Task.FromResult<T>(null);
			return Task.Run(() => JsonConvert.DeserializeObject<T>(value));
		}

		/// <summary>
		/// Takes ownership of the stream and disposes it; a null stream, as returned for a failed
		/// request, gives null.
		/// </summary>
		protected async Task<T> DeserializeJsonAsync<T>(Stream data) where T : class {
			T result;
			if (data == null) { return null; }

			using (data)
			using (var sr = new StreamReader(data))
			using (var reader = new JsonTextReader(sr)) {

				var serializer = new JsonSerializer();

				// Reads straight from the stream on the thread pool, so the body is never held as
				// one string.
				result = await Task.Run(() => serializer.Deserialize<T>(reader));
			}

			return result;
		}

	}

	public class SilentException : Exception
	{
		public Exception InnerException;
	}

	public class BadRequestException : Exception {
		public string content;
	}

	public class HttpFailResponse {
		public HttpRequestMessage Request;
		public object RequestContent;
		public HttpResponseMessage Response;
	}
}
