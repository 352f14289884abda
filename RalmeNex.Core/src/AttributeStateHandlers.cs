namespace RalmeNex
{
	///<summary>
	///</summary>
	public delegate void AttributeCleanHandler(object sender, AttributeStateChangeEventArgs e);

	///<summary>
	///</summary>
	public delegate void AttributeCommittedHandler(object sender, AttributeCommittedEventArgs e);

	///<summary>
	///</summary>
	public delegate void AttributeDirtyHandler(object sender, AttributeStateChangeEventArgs e);

	///<summary>
	///</summary>
	public delegate void AttributeNotChangedHandler(object sender, AttributeStateChangeEventArgs e);

	///<summary>
	///</summary>
	public delegate void UpdateCommittedHandler(object sender, UpdateCommittedEventArgs e);
}
