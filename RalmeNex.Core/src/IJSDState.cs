using RalmeNex.Configuration;

namespace RalmeNex
{
	///<summary>
	///</summary>
	public interface IJSDState
	{
        ///<summary>
        /// 
        ///</summary>
        void Commit();
        ///<summary>
        /// 
        ///</summary>
        void Discard();
        ///<summary>
        /// 
        ///</summary>
        void ForceDirty();

		///<summary>
        /// 
		///</summary>
		bool IsDirty { get; }

        ///<summary>
        /// 
        ///</summary>
        event AttributeDirtyHandler AttributeDirty;
        ///<summary>
        /// 
        ///</summary>
        event AttributeCleanHandler AttributeClean;
        ///<summary>
        /// 
        ///</summary>
        event AttributeNotChangedHandler AttributeNotChanged;
        ///<summary>
        /// 
        ///</summary>
        event AttributeCommittedHandler AttributeCommitted;
	}
}
