using System;

namespace Weltezo.Branolia
{
    /// <summary>
    /// Base of the services a local program publishes over .NET remoting; AcwProvider hands
    /// connected services back as this type.
    /// </summary>
    public abstract class AcwService : MarshalByRefObject
    {
    }
}
