using RalmeNex.Validation;

namespace RalmeNex
{
    ///<summary></summary>
	public interface IJSDClass
        : IValidatable
	{
        #region Accessors
        ///<summary>
        /// 
        ///</summary>
        ///<param name="attributes"></param>
        void SetAttributes(WELROZOAttributeStates attributes);
        ///<summary>
        /// 
        ///</summary>
        ///<returns></returns>
        WELROZOAttributeStates GetAttributes();

		///<summary>
        /// 
		///</summary>
		///<param name="name"></param>
		///<param name="val"></param>
        void SetProperty(string name, object val);
        ///<summary>
        /// 
        ///</summary>
        ///<returns></returns>
        WELROZOAttributeStates GetProperties();

        ///<summary>
        /// 
        ///</summary>
        ///<param name="attributeName"></param>
        bool IsAttributeDirty(string attributeName);
        #endregion

		#region Behavior
        ///<summary>
        /// 
        ///</summary>
        ///<param name="id"></param>
        void SetID(object id);
        ///<summary>
        /// 
        ///</summary>
        void Delete();
        ///<summary>
        /// 
        ///</summary>
        void Restore();
        ///<summary>
        /// 
        ///</summary>
        void Release();
        ///<summary>
        /// 
        ///</summary>
        ///<param name="id"></param>
        ///<returns></returns>
        bool IsIdMatch(object id);
        #endregion

		#region Properties
        ///<summary>
        /// 
        ///</summary>
        string[] AttributeNames { get; }
        ///<summary>
        /// 
        ///</summary>
        string Key { get; }
        ///<summary>
        /// 
        ///</summary>
        string FriendlyName { get; }
        ///<summary>
        /// 
        ///</summary>
        string KeyColumn { get; }
        ///<summary>
        /// 
        ///</summary>
        bool IsNew { get; }
        ///<summary>
        /// 
        ///</summary>
        bool IsDeleted { get; }
        ///<summary>
        /// 
        ///</summary>
        UniversalDateTime Deleted { get; }

        /// <summary>
		/// Indicator of the mode this object is set to
		/// </summary>
		RalmeNex.Configuration.SystemModeConfigurationElement Mode { get; set; }
        #endregion

        ///<summary>
        /// 
        ///</summary>
        event UpdateCommittedHandler UpdateCommitted;
	}
}
