/*
 * Internal enumeration of built-in permission kinds, with seventeen members numbered by position
 * from Environment at 0 to KeyContainer at 16.
 */
using System;
using System.Web;

namespace RalmeNex.Security.Permissions
{
    internal enum BuiltInToken
    {
        Environment,
        FileDialog,
        FileIO,
        IsolatedStorageFile,
        Reflection,
        Registry,
        Security,
        UI,
        Principal,
        HostProtection,
        PublisherIdentity,
        SiteIdentity,
        StrongNameIdentity,        
        UrlIdentity,
        ZoneIdentity,
        GacIdentity,
        KeyContainer
    }
}
