namespace RalmeNex
{
	///<summary>
	///</summary>
	public interface IJSDAttribute
	{
        #region Accessors

        ///<summary>
        /// The string representation of an audit log entry for this attribute
        ///</summary>
        string GetAuditEntry();

		///<summary>
        /// 
		///</summary>
        string Name { get; }
        ///<summary>
        /// 
        ///</summary>
        object Value { get; set; }
        ///<summary>
        /// 
        ///</summary>
        object OriginalValue { get; }
        ///<summary>
        /// 
        ///</summary>
        object PreviousValue { get; }
        ///<summary>
        /// 
        ///</summary>
        bool IsAuditable { get; }
		#endregion
	}  
}
