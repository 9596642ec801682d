/*
 * Holds a named group of content items and community challenges for display, with a default height
 * request of 200 and a property-change event for binding.
 */
using Galnovik.Services.User;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Galnovik.Services.Content
{
    public class ContentBucket : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public List<Content> Contents { get; set; } = new List<Content>();
        public List<CommunityChallenge> CommunityChallenges { get; set; } = new List<CommunityChallenge>();
        public double HeightRequest { get; set; } = 200;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills propertyName with the calling member's name when no argument is
        /// passed.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Pairs one Content item with the name of its bucket.
    /// </summary>
    public class ContentBucketItem
    {
        public string BucketName { get; set; }
        public Content Content { get; set; }
    }
}
