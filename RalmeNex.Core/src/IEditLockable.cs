using RalmeNex.Logic;

namespace RalmeNex
{
	///<summary>
	///</summary>
	public interface IEditLockable
	{
		///<summary>
        /// 
        ///</summary>
        string EditLockID { get; }

		///<summary>
        /// 
        ///</summary>
        RalmeNex.Logic.WhyBool IsEditLocked { get; }

        ///<summary>
        /// 
        ///</summary>
        ObjectClasses EditLockObjectClass { get; }

		///<summary>
        /// Converting to a string so the Enum can Equals() when ClassName
        /// is only serialized, and Convert.ChangeType() a RalmeNex.Logic.WhyBool
        ///</summary>
        string EditLockObjectID { get; }
	}
}
