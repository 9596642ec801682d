// The user's app preferences are Galnovik.Services.User.Preferences; AppPreferences is the name
// some callers give it.
global using AppPreferences = Galnovik.Services.User.Preferences;
