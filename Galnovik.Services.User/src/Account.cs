/*
 * Signs users in against the server through ApiClientBase, keeps a most-recent-first list of saved
 * accounts in users.json, and wraps the profile, follow and membership calls. Failures reach this
 * class through the static HttpError and BadRequest events. Their handlers store the exception in
 * httpEx or requestEx. Request methods clear those fields first, and when a response comes back
 * null they read them to choose which exception to throw. Login and SignUp both finish in
 * RefreshLogin, which trades a refresh token for an access token, saves the user, authenticates
 * the base client and raises LoggedIn.
 */
namespace Galnovik.Services.User
{
    using Galnovik.Api.Client;
    using Galnovik.Services.User.Authentication;
    using Galnovik.Services.User.ResponseClasses;
    using Serilog;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;

    public class Account : ApiClientBase, INotifyPropertyChanged
    {
        /// <summary>
        /// Set only by a successful RefreshLogin, and only after the user has been written to
        /// users.json. It stays null until then, which PostQuestionnaire relies on not being the
        /// case.
        /// </summary>
        public Authentication.UserAccount CurrentUser { get; private set; }
        public const string HttpErrorTitle = "No Internet";
        /// <summary>
        /// Used as the message of every HttpRequestException this class throws for connection
        /// failures, so callers can show it directly.
        /// </summary>
        public const string HttpErrorCopy = "There was an issue with your internet connection. Please check you are connected to WiFi or cellular data. You may need to restart the app after re-establishing a connection.";
        /// <summary>
        /// Resolved once when the type is first used. GetSavedUsers, SaveUser and RemoveSavedUser
        /// all read or overwrite this single file.
        /// </summary>
        private static readonly string userFilePath = Files.GetFullPath("users.json");
        /// <summary>
        /// Null means the status is not known yet. Premium treats null the same as false.
        /// </summary>
        private bool? devicePremium;
        private bool? userPremium;
        private bool? enableGo;
        /// <summary>
        /// Shared between the event handlers and the request methods. Each method resets both
        /// fields before its request, so a value seen afterwards came from that request's failure
        /// or a later one.
        /// </summary>
        private Exception httpEx = null;
        private Exception requestEx = null;

        public Account()
        {
            // These are static events. The handlers therefore record errors raised through
            // ApiClientBase in general, not just for requests made by this instance.
            ApiClientBase.HttpError += OnHttpError;
            ApiClientBase.BadRequest += OnBadRequest;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// This setter and UserPremium raise PropertyChanged for "Premium" rather than for their
        /// own names, because bound views only read the computed Premium property.
        /// </summary>
        public bool? DevicePremium { set { devicePremium = value; NotifyPropertyChanged("Premium"); } }
        public bool? UserPremium { set { userPremium = value; NotifyPropertyChanged("Premium"); } }
        public bool? EnableGo { get { return enableGo; } set { enableGo = value; NotifyPropertyChanged("EnableGo"); } }
        /// <summary>
        /// Either source is enough. For example, devicePremium null and userPremium true gives
        /// true; null and false gives false.
        /// </summary>
        public bool Premium { get { return (devicePremium == true || userPremium == true); } }

        /// <summary>
        /// The MailAddress constructor throws on null, empty or malformed input. Any exception is
        /// turned into false, so this never throws.
        /// </summary>
        public static bool ValidateLogin(string email)
        {
            try
            {
                var _ = new System.Net.Mail.MailAddress(email);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Empty strings are rejected with ArgumentNullException as well as nulls. A LoginException
        /// thrown inside the try is not matched by the two specific catches, so callers receive it
        /// wrapped as the InnerException of a "Login Error" exception.
        /// </summary>
        public async Task Login(string email, string password)
        {
            if (string.IsNullOrEmpty(email))
            {
                throw new ArgumentNullException(nameof(email));
            }
            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentNullException(nameof(password));
            }

            LoginRequest loginRequest = new LoginRequest
            {
                email = email,
                password = password
            };
            string json = await SerializeJson(loginRequest);
            try
            {
                httpEx = null;
                requestEx = null;
                var stream = await PostAsync("auth/login", json, true);
                var response = await DeserializeJsonAsync<LoginResponse>(stream);
                // A null response with requestEx set means the server rejected the credentials.
                // Otherwise the failure is treated as a connection problem.
                if (response == null)
                {
                    if (requestEx != null)
                    {
                        // The stored exception is assumed to be a BadRequestException, whose
                        // content is the server's JSON error body.
                        LoginResponseError error = await DeserializeJson<LoginResponseError>(((BadRequestException)requestEx).content);
                        requestEx = null;
                        throw new LoginException { Error = error };
                    }
                    else
                    {
                        throw new HttpRequestException(HttpErrorCopy);
                    }
                }
                // Exceptions from RefreshLogin pass through the catches below. An
                // HttpRequestException is rethrown unchanged, and anything else is wrapped again
                // as "Login Error".
                await RefreshLogin(email, response.refresh);
            }
            catch (BadRequestException ex)
            {
                throw ex;
            }
            catch (HttpRequestException ex)
            {
                throw ex;
            }
            catch (Exception e)
            {
                throw new Exception("Login Error", e);
            }
        }
        public static event EventHandler<Authentication.UserAccount> LoggedIn;
        protected virtual void OnLogin()
        {
            // Copying to a local keeps a handler from being unsubscribed between the null check
            // and the call.
            var handler = LoggedIn;
            if (null != handler) handler(this, CurrentUser);
        }
        /// <summary>
        /// Every failure path clears the base client's authentication before throwing.
        /// ArgumentNullExceptions raised here reach the caller as the inner exception of a generic
        /// "error signing into the saved profile" exception.
        /// </summary>
        public async Task RefreshLogin(string email, string refreshToken)
        {
            // Registered before the argument checks, so ApiClientBase can later replay this exact
            // email and refresh-token pair, even when this call then fails.
            ApiClientBase.TryRefreshingToken = () => { return RefreshLogin(email, refreshToken); };

            if (string.IsNullOrEmpty(email))
            {
                throw new ArgumentNullException(nameof(email));
            }
            if (string.IsNullOrEmpty(refreshToken))
            {
                throw new ArgumentNullException(nameof(refreshToken));
            }

            RefreshTokenRequest refreshToken2 = new RefreshTokenRequest
            {
                email = email,
                refreshToken = refreshToken
            };
            string json = await SerializeJson(refreshToken2);
            try
            {
                httpEx = null;
                requestEx = null;
                var stream = await PostAsync("auth/refresh", json, true);
                var deserializedResponse = await DeserializeJsonAsync<RefreshTokenResponse>(stream);
                if (deserializedResponse == null)
                {
                    // Unlike Login, this path looks at httpEx and not requestEx.
                    if (httpEx != null)
                    {
                        httpEx = null;
                        throw new 
                            HttpRequestException(HttpErrorCopy);
                    }
                    else
                    {
                        throw new ArgumentNullException("deserializedResponse", "There was an error signing into the saved profile.");
                    }
                }
                else if (string.IsNullOrEmpty(deserializedResponse.accessToken))
                {
                    // An empty access token drops this email from users.json, so the saved profile
                    // is not offered again.
                    await RemoveSavedUser(email);
                    throw new ArgumentNullException("accessToken", "There was an error signing into the saved profile.");
                }

                var newUser = new UserAccount
                {
                    Email = email,
                    Refresh = refreshToken,
                    DisplayName = deserializedResponse.displayName,
                    FirstName = deserializedResponse.firstName,
                    LastName = deserializedResponse.lastName,
                    Uuid = deserializedResponse.uuid,
                    ProfileImage = deserializedResponse.profileImage
                };
               
                // Saving comes first. If writing the file throws, CurrentUser and the
                // authentication are left unchanged and the general catch clears authentication.
                await SaveUser(newUser);
                CurrentUser = newUser;
                base.Authenticate(deserializedResponse.accessToken);
                UserPremium = deserializedResponse.isPremium;
                EnableGo = deserializedResponse.enableGo;
                // Runs last, so LoggedIn handlers see CurrentUser, the access token and the
                // premium flags already set.
                OnLogin();
            }
            catch (HttpRequestException ex)
            {
                base.ClearAuthentication();
                throw ex;
            }
            catch (ArgumentNullException ex)
            {
                base.ClearAuthentication();
                throw new Exception("There was an error signing into the saved profile.", ex);
            }
            catch (Exception e)
            {
                base.ClearAuthentication();
                throw new Exception("Login Error", e);
            }
        }

        private void OnHttpError(object sender, Exception ex)
        {
            httpEx = ex;
        }

        private void OnBadRequest(object sender, Exception ex)
        {
            requestEx = ex;
        }

        /// <summary>
        /// Reports failure as false instead of throwing, whether PostAsync returns null or throws.
        /// </summary>
        public async Task<bool> ResetPassword(string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                throw new ArgumentNullException(nameof(email));
            }

            var resetPasswordRequest = new ResetPasswordRequest
            {
                email = email
            };
            string json = await SerializeJson(resetPasswordRequest);

            try
            {
                var stream = await PostAsync("auth/reset", json, true);
                if (stream == null)
                {
                    // Cleared so a failure from this request does not linger into the next check
                    // of these fields.
                    httpEx = null;
                    requestEx = null;
                    Log.Logger.Error("Error resetting password");
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Logger.Error("Error resetting password: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Follows the same pattern as Login. A SignupException is wrapped in a "Signup Error"
        /// exception by the general catch, and success ends in RefreshLogin with the new account's
        /// refresh token.
        /// </summary>
        public async Task SignUp(SignupRequest signupRequest)
        {
            string json = await SerializeJson(signupRequest);
            try
            {
                httpEx = null;
                requestEx = null;
                var stream = await PostAsync("auth/signup", json, true);
                LoginResponse response = await DeserializeJsonAsync<LoginResponse>(stream);
                if (response == null)
                {
                    if (requestEx != null)
                    {
                        SignupRequestError error = await DeserializeJson<SignupRequestError>(((BadRequestException)requestEx).content);
                        requestEx = null;
                        throw new SignupException { Error = error };
                    }
                    else
                    {
                        throw new HttpRequestException(HttpErrorCopy);
                    }
                }
                await RefreshLogin(signupRequest.email, response.refresh);
            }
            catch (BadRequestException ex)
            {
                throw ex;
            }
            catch (HttpRequestException ex)
            {
                throw ex;
            }
            catch (Exception e)
            {
                throw new Exception("Signup Error", e);
            }
        }


        /// <summary>
        /// Always returns a list and never null. A missing file, unreadable JSON, or a null Users
        /// property all give an empty list.
        /// </summary>
        public async Task<List<UserAccount>> GetSavedUsers()
        {
            if (!Files.Exists("users.json"))
            {
                return new List<UserAccount>();
            }
            try
            {
                string usersJson;
                using (var sr = new StreamReader(userFilePath))
                {
                    usersJson = await sr.ReadToEndAsync();
                }
                var jsonFile = await DeserializeJson<UserJsonFile>(usersJson);
                return jsonFile?.Users ?? new List<UserAccount>();
            }
            catch (Exception e)
            {
                Log.Error(e, "GetSavedUsers");
                return new List<UserAccount>();
            }
        }

        /// <summary>
        /// Rewrites the whole file with this user first. For example, saving a into [b, a] gives
        /// [a, b]. Email matching uses string ==, so it is case-sensitive, and only the first match
        /// is replaced.
        /// </summary>
        public async Task SaveUser(UserAccount user)
        {
            var users = await GetSavedUsers();
            await Task.Run(() =>
            {
                var existingUser = users.FirstOrDefault(x => x.Email == user.Email);
                if (existingUser != null)
                {
                    users.Remove(existingUser);
                }
                users.Insert(0, user);
            });

            var fileContents = new UserJsonFile
            {
                Users = users
            };
            await WriteUsersFile(fileContents);
        }

        /// <summary>
        /// Writes the file only when an entry was actually removed. Only the first entry with a
        /// matching email is dropped.
        /// </summary>
        public async Task RemoveSavedUser(string email)
        {
            var users = await GetSavedUsers();

            if (await Task.Run(() =>
            {
                var existingUser = users.FirstOrDefault(x => x.Email == email);
                if (existingUser != null)
                {
                    users.Remove(existingUser);
                    return true;
                }
                return false;
            }))
            {
                var fileContents = new UserJsonFile
                {
                    Users = users
                };
                await WriteUsersFile(fileContents);
            }
        }

        private async Task WriteUsersFile(UserJsonFile fileContents)
        {
            try
            {
                string usersJson = await SerializeJson(fileContents);
                // StreamWriter with a path truncates the existing file, so the file holds exactly
                // the serialized list. Errors are logged and rethrown to the caller.
                using (var sw = new StreamWriter(userFilePath))
                {
                    await sw.WriteAsync(usersJson);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "WriteUsersFile");
                throw;
            }
        }

        /// <summary>
        /// True means the status was fetched, not that the user is premium. A null serial number
        /// returns false without any request being made.
        /// </summary>
        public async Task<bool> CheckPremium(int? serialNumber)
        {
            if (serialNumber == null) return false;

            MembershipRequest request = new MembershipRequest
            {
                deviceId = (int)serialNumber
            };
            string json = await SerializeJson(request);
            var stream = await PostAsync("status", json, true);
            MembershipResponse response = await DeserializeJsonAsync<MembershipResponse>(stream);

            if (response == null) return false;
            // Both setters raise PropertyChanged for Premium, so listeners are notified twice.
            DevicePremium = response.device.isPremium;
            UserPremium = response.user.isPremium;
            return true;
        }

        /// <summary>
        /// A failed lookup is logged and returned as an empty list, so callers cannot tell a
        /// failure apart from having no matches.
        /// </summary>
        public async Task<List<Galnovik.Services.User.ServerResponses.SearchedUser>> SearchUsers(string searchTerm)
        {
            string routeSearch = $"profiles/search?displayName={searchTerm}";
            var stream = await GetAsync(routeSearch).ConfigureAwait(false);
            var resultList = await DeserializeJsonAsync<List<Galnovik.Services.User.ServerResponses.SearchedUser>>(stream).ConfigureAwait(false);
            if (resultList == null)
            {
                Log.Error("Couldn't get usernames matching " + searchTerm);
                return new List<Galnovik.Services.User.ServerResponses.SearchedUser>();
            }
            return resultList;
        }

        public async Task<Galnovik.Services.User.ServerResponses.FollowResponse> GetUserFollowingFollowedBy()
        {
            string routeSearch = $"profiles/follow";
            var stream = await GetAsync(routeSearch).ConfigureAwait(false);
            var response = await DeserializeJsonAsync<Galnovik.Services.User.ServerResponses.FollowResponse>(stream).ConfigureAwait(false);
            if (response == null)
            {
                Log.Error("Couldn't get user followers");
                // On failure an empty FollowResponse is returned instead of null. FollowUser and
                // UnFollowUser do the same.
                return new Galnovik.Services.User.ServerResponses.FollowResponse();
            }
            return response;
        }

        public async Task<Galnovik.Services.User.ServerResponses.FollowResponse> FollowUser(string uuid)
        {
            string followString = $"profiles/follow/{uuid}";
            // The uuid is sent both in the route and as the request body.
            var stream = await PutAsync(followString, uuid, true).ConfigureAwait(false);
            var response = await DeserializeJsonAsync<Galnovik.Services.User.ServerResponses.FollowResponse>(stream).ConfigureAwait(false);
            if (response == null)
            {
                Log.Error($"Couldn't follow user {uuid}");
                return new Galnovik.Services.User.ServerResponses.FollowResponse();
            }
            return response;
        }

        public async Task<Galnovik.Services.User.ServerResponses.FollowResponse> UnFollowUser(string uuid)
        {
            string followString = $"profiles/unfollow/{uuid}";
            var stream = await PutAsync(followString, uuid, true).ConfigureAwait(false);
            var response = await DeserializeJsonAsync<Galnovik.Services.User.ServerResponses.FollowResponse>(stream).ConfigureAwait(false);
            if (response == null)
            {
                Log.Error($"Couldn't unfollow user {uuid}");
                return new Galnovik.Services.User.ServerResponses.FollowResponse();
            }
            return response;
        }

        /// <summary>
        /// Requires a signed-in CurrentUser, because the success path updates and re-saves it. The
        /// PUT result itself is ignored, and the outcome is read only from the stored exceptions.
        /// </summary>
        public async Task<bool> PostQuestionnaire(ResponseClasses.QuestionnaireInfo info)
        {
            string routeSearch = $"profiles";

            httpEx = null;
            requestEx = null;
            await PutAsync(routeSearch, Newtonsoft.Json.JsonConvert.SerializeObject(info), true).ConfigureAwait(false);
            if (httpEx != null)
            {
                httpEx = null;
                throw new HttpRequestException(HttpErrorCopy);
            }
            else if (requestEx != null)
            {
                // If the error body cannot be parsed, err stays null and the request falls through
                // to the "username taken" message.
                ChangeDisplayNameRequestError err = null;
                try
                {
                    err = await DeserializeJson<ChangeDisplayNameRequestError>(((BadRequestException)requestEx).content);
                }
                catch
                {
                    // ignored, make generic error
                }
                requestEx = null;
                // Known server messages are matched exactly and mapped to user-facing text. Any
                // other bad-request reply is reported as the display name being already claimed.
                if (err?.error?.DisplayName == "Display name is invalid")
                {
                    throw new ArgumentException("Usernames can be 3-15 characters, containing letters, numbers, periods, dashes and underscores.");
                }else if(err?.error?.DisplayName == "Display name is profane" || err?.error?.Location == "Location is profane")
                {
                    throw new ArgumentException("Sorry, profane or explicit language is not allowed for your public profile. Please try something else. (Note: Our explicit language filter has a high sensitivity, so some things may be flagged inadvertently. We're working to improve this).");
                }
                else
                {
                    throw new ArgumentException("Sorry! The username " + info.displayName + " is already claimed by another member. Please try an alternate username.");
                }
            }

            // Only the display name from info is copied into the saved account.
            CurrentUser.DisplayName = info.displayName;
            await SaveUser(CurrentUser);
            return true;
        }

        /// <summary>
        /// Returns null when the upload fails or the server reports success as false. The png array
        /// must be non-null, since its Length is read directly.
        /// </summary>
        public async Task<string> PostProfilePicture(byte[] png)
        {
            string uploadImageString = $"profiles/picture";
            var fileUploadContent = new MultipartContent();
            ByteArrayContent byteArrayContent = new System.Net.Http.ByteArrayContent(png, 0, png.Length);
            byteArrayContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
            fileUploadContent.Add(byteArrayContent);
            // The body string is null because the multipart content carries the image.
            var stream = await PutAsync(uploadImageString, null, true, fileUploadContent).ConfigureAwait(false);
            var response = await DeserializeJsonAsync<ProfilePicUpload>(stream).ConfigureAwait(false);
            if (response == null)
            {
                Log.Error("Couldn't upload profile picture");
                return null;
            }
            return response.success ? response.profileImageUrl : null;
        }
    }
}
