using System;

namespace Galnovik.Services.Interfaces
{
    /// <summary>
    /// Platform-reliant service for app rating on Google Play. And feedback via Zendesk
    /// </summary>
    /// <remarks>
    /// Use the format Request____ for methods for requesting app rating dialog, 
    /// on completion it returns a bool with result=true showing the user has given a positive feedback (e.g. 5 stars)
    /// </remarks>
    public interface IRatingService
    { 
        /// <summary>
        /// headUnitSerial is nullable, so a review can be requested with no serial. onEnjoying
        /// receives true only for positive feedback.
        /// </summary>
        void RequestReview(string email, string fullname, int? headUnitSerial, Action<bool> onEnjoying);
    }
}
