/*
 * Groups content items, artist entries and genre names in one container.
 */
using Galnovik.Services.Content.ServerResponses;
using System.Collections.Generic;

namespace Galnovik.Services.Content
{
    public class ContentData
    {
        public List<Content> Content;
        public List<Artist> Artists;
        public List<string> Genres;
    }
}
