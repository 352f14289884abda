/*
 * Event signature that passes an ItemLoadedFromReaderEventArgs<T> for item type T.
 */
using System.Data.Common;
using RalmeNex.Configuration.Typed;
using RalmeNex.DataAccess;

namespace RalmeNex.DataAccess
{
    public delegate void ItemLoadedFromReaderHandler<T>(object sender, ItemLoadedFromReaderEventArgs<T> args) where T : IJSDState, IJSDClass, new();
}
