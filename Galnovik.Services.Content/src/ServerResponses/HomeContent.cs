/*
 * Serializable shapes for a list of recommended content ids, each with a reason string.
 */
using System;
using System.Collections.Generic;

namespace Galnovik.Services.Content.ServerResponses
{
    [Serializable]
    public class HomeContent
    {
        public string id;
        public string whyRecommended;
    }

    [Serializable]
    public class HomeContentList
    {
        public List<HomeContent> recommended;
    }
}
