/*
 * Event signature that passes the target object and plain EventArgs.
 */
using System;

namespace RalmeNex.Validation
{
    public delegate void ValidationCompleteHandler(object target, EventArgs args);
}
