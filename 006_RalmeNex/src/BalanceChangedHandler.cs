#region Using Directives

using RalmeNex.Logic;
using RalmeNex.Utilities;

using CFSP = RalmeNex.Configuration.FrameworkSectionProvider;
using CFM = RalmeNex.Configuration.FrameworkSectionProvider.ModeConstants;
using CKN = RalmeNex.Configuration.FrameworkSectionProvider.KeyNames;
using DCF = RalmeNex.Configuration.FrameworkSectionProvider.DefaultConfigurationValues;
using DATN = RalmeNex.Configuration.FrameworkSectionProvider.Domain.ApplicationXmlNode.AttributeNames;
using DMN = RalmeNex.Configuration.FrameworkSectionProvider.Domain.ModeXmlNode.NodeName;
using DMC = RalmeNex.Configuration.FrameworkSectionProvider.Domain.ModeXmlNode.Constants;
using DRQC = RalmeNex.Fields.ResearchQueryControl;
using DREC = RalmeNex.Collections.ResearchRecordCollection;
using DRAC = RalmeNex.Collections.ResearchResultAttributeCollection;
using DRP =RalmeNex.Providers.ResearchProvider;
using REC = RalmeNex.Configuration.ResearchSectionProvider;
using RQP = RalmeNex.Providers.ResearchQueryProvider;
using RQN = RalmeNex.Providers.ResearchQueryProvider.ResearchQueryNameConstants;
using RQC = RalmeNex.Providers.ResearchQueryProvider.ResearchQueryNameConstants.ConstraintNameConstants;
using RQA = RalmeNex.Collections.ResearchQueryConstraintCollection.AttributeName;
using RRN = RalmeNex.Data.ResearchFieldNames;
using RRAC = RalmeNex.Collections.ResearchResultAttributeCollection;
using STP = RalmeNex.GlobalResources.ServiceTracingParameters;

#endregion

namespace RalmeNex
{
	///<summary>
	///</summary>
	public delegate void BalanceChangedHandler(IBalanceable sender, BalanceChangedEventArgs args);
}
