using System;

namespace velreza.Infrastructure
{
    /// <summary>
    /// Its property name is lower case and carries the new volume level.
    /// </summary>
    public class VolumeChangedArgs : EventArgs
    {
        public float newValue { get; set; }
    }
}
