/*
 * Defines message categories numbered upward from 0, and two flag sets: protocols as single bits
 * with Unknown as 0, and configuration operations for adding or removing a queue.
 */
using System;

namespace RalmeNex.Messaging
{
	public enum MessageType
	{
		Undefined						= 0,
		SystemStatus,
		ImportStatus,
		FileTransferStatus,
		RemoteDepositSummaryReport,
		IDADepositStatus,
		MessagingConfiguration,
		OnlineStoreOrderProcessing,
		ExportStatus,
		Application
	}

	[Flags]
	public enum MessagingProtocols
	{
		Unknown			= 0x00,
		SMTP			= 0x01,
		FileSystem		= 0x02,
		Remoting		= 0x04,
		InternalConfig	= 0x08,
		Application		= 0x10
	}

    [Flags]
    public enum MessagingConfigurationOperations
    {
        AddQueue        = 0x01,
        RemoveQueue     = 0x02
    }


}
