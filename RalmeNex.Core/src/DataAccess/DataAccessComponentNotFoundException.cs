/*
 * Exception for a data access component that cannot be supplied; the parameterless form uses a
 * generic locator message, the other names the requested type.
 */
using System;
using RalmeNex.GlobalResources;

namespace RalmeNex.DataAccess
{
    [Serializable()]
    public class DataAccessComponentNotFoundException : Exception
    {
        public DataAccessComponentNotFoundException()
            : base(CommonErrors.ERR_LOCATOR_COMPONENT_NOT_FOUND)
        { }

        /// <summary>
        /// A null dalType throws NullReferenceException while the message is being built, before
        /// the base constructor runs.
        /// </summary>
        public DataAccessComponentNotFoundException(Type dalType)
            : base(String.Format(Resources.ERR_DAL_FACTORY_DOES_NOT_SUPPORT_COMPONENT, dalType.Name))
        { }
    }
}
