/*
 * A serializable holder listing states and, for each state name, its list of city names.
 */
using System;
using System.Collections.Generic;

namespace Galnovik.Services.User
{
    [Serializable]
    public class LocationDB
    {
        public List<string> States { get; set; } = new List<string>();
        public Dictionary<string, List<string>> CitiesByState { get; set; } = new Dictionary<string, List<string>>();
    }
}
