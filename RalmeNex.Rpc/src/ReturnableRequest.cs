namespace RalmeNex.Rpc
{
	/// <summary>
	/// A generic request class for defining <see cref="Request"/> objects that return responses.
	/// </summary>
	/// <typeparam name="T">The type of the response returned to the invoker of 
	/// <see cref="IService.Execute"/>.</typeparam>
	public class ReturnableRequest<T> : AuditableRequest, ServiceStack.ServiceHost.IReturn<T> where T : Response
	{
	}

}
