// Stand-in for Xamarin.Essentials (replaces the served package, whose platform calls throw): the members velreza calls.
using System;

namespace Xamarin.Essentials
{
    public class FeatureNotSupportedException : NotSupportedException
    {
    }
}
