/*
 * Abstract, serializable base for request messages; each new instance gets a fresh hyphenated GUID
 * as its Id, which ServiceExtensions.Any copies into the response.
 */
using System;

namespace RalmeNex.Web.Services.Common
{
    [Serializable]
    public abstract class Request
    {
        // Private Fields (1) 

        private string _id;

        // Constructors (1) 

        #region Constructors and Destructors

        public Request()
        {
            Id = Guid.NewGuid().ToString("D");
        }
        #endregion


        #region Public Methods and Operators
        public string Id { get; set; }
        #endregion
    }
}
