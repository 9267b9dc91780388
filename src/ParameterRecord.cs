using System;
using System.IO;

namespace Velledex.FoundationFieldbus
{
	public class ParameterRecord : Node, IFdaParameter
	{
		int	size;
        int	index;
        ushort	dataType;
        
        /// <summary>
        /// lock object to handle the multithread sceanrio 
        /// </summary>
        private object SyncRoot = new Object();

		internal ParameterRecord(Node n, string name, int index, ushort dataType) 
			: base (name, n)
		{
			this.index = index;
			this.dataType = dataType;
			CreateChildren();
	
		}// ParameterRecord()

        #region IFdaParameter Members

        int IFdaParameter.Index
        {
            get { return index; }
        }
    
        public int Index
        {
            get { return index; }
        }

        #endregion

        // notify this node the information on the provided child node
        internal override void AddChild(Node childNode)
		{
			lock (SyncRoot)
			{
				ChildrenList.Add(childNode);
			}
		}//AddChild

		private void CreateChildren()
		{
			lock(SyncRoot)
			{
				//
				// handle accordint to data type
				//
				if (dataType == (ushort)ObjectType.BlockAttributes)
				{
					BlockAttrs();
				}
				else if ( dataType == (ushort)ObjectType.ValueAndStatusFloat )
				{
					SetName("VALUE AND STATUS (FLOAT)");
					ValueStatus(ParameterType.Float, 4);
				}
				else if ( dataType == (ushort)ObjectType.ValueAndStatusDiscrete )
				{
					SetName("VALUE AND STATUS (DISCRETE)");
					ValueStatus(ParameterType.Unsigned, 1);
				}
				else if ( dataType == (ushort)ObjectType.ValueAndStatusBitstring )
				{
					SetName("VALUE AND STATUS (BITSTRING)");
					ValueStatus(ParameterType.BitString, 2);
				}
				else if ( dataType == (ushort)ObjectType.Scaling )
				{
					Scaling();
				}
				else if ( dataType == (ushort)ObjectType.ModeBlock )
				{
					ModeBlk();
				}
				else if ( dataType == (ushort)ObjectType.AccessPermissions )
				{
					AccessPermissions();
				}
				else if ( dataType == (ushort)ObjectType.AlarmFloat )
				{
					SetName("ALARM (FLOAT)");
					Alarm(ParameterType.Float, 4);
				}
				else if ( dataType == (ushort)ObjectType.AlarmDiscrete )
				{
					SetName("ALARM (DISCRETE)");
					Alarm(ParameterType.Unsigned, 1);
				}
				else if ( dataType == (ushort)ObjectType.EventUpdate )
				{
					EventUpdate();
				}
				else if ( dataType == (ushort)ObjectType.AlarmSummary )
				{
					AlarmSummary();
				}
				else if ( dataType == (ushort)ObjectType.AlertAnalog )
				{
					SetName("ALERT_ANALOG");
					Alert(ParameterType.Float, 4);
				}
				else if ( dataType == (ushort)ObjectType.AlertDiscrete )
				{
					SetName("ALERT_DISCRETE");
					Alert(ParameterType.Unsigned, 1);
				}
				else if ( dataType == (ushort)ObjectType.AlertUpdate )
				{
					AlertUpdate();
				}
				else if ( dataType == (ushort)ObjectType.TrendFloat )
				{
					SetName("TREND (FLOAT)");
					Trend(ParameterType.Float, 4);
				}
				else if ( dataType == (ushort)ObjectType.TrendDiscrete )
				{
					SetName("TREND (DISCRETE)");
					Trend(ParameterType.Unsigned, 1);
				}
				else if ( dataType == (ushort)ObjectType.TrendBitstring )
				{
					SetName("TREND (BITSTRING)");
					Trend(ParameterType.BitString, 2);
				}
				else if ( dataType == (ushort)ObjectType.FBLink )
				{
					FBLink();
				}
				else if ( dataType == (ushort)ObjectType.SimulateFloat )
				{
					SetName("SIMULATE (FLOAT)");
					Simulate(ParameterType.Float, 4);
				}
				else if ( dataType == (ushort)ObjectType.SimulateDiscrete )
				{
					SetName("SIMULATE (DISCRETE)");
					Simulate(ParameterType.Unsigned, 1);
				}
				else if (dataType == (ushort)ObjectType.SimulateBitstring)
				{
					SetName("SIMULATE (BITSTRING)");
					Simulate(ParameterType.BitString, 2);
				}
				else if ( dataType == (ushort)ObjectType.Test )
				{
					Test();
				}
				else if ( dataType == (ushort)ObjectType.Action )
				{
					Action();
				}
				else if ( dataType == (ushort)ObjectType.VfdRefEntry )
				{
					VfdRefEntry();
				}
				else if ( dataType == (ushort)ObjectType.FBStartEntry )
				{
					FbStartEntry();
				}
				else if ( dataType == (ushort)ObjectType.SmStackCapabilities )
				{
					StackCapabilities();
				}
				else if ( dataType == (ushort)ObjectType.SmListCharacteristics )
				{
					ListCharacteristics();
				}
				else if ( dataType == (ushort)ObjectType.SmVcrStaticEntry )
				{
					VcrStaticEntry();
				}
				else if ( dataType == (ushort)ObjectType.SmVcrDynamicEntry )
				{
					VcrDynamicEntry();
				}
				else if ( dataType == (ushort)ObjectType.SmVcrStatisticsEntry )
				{
					VcrStatisticsEntry();
				}
				else if ( dataType == (ushort)ObjectType.DlmeBasicCharacteristics )
				{
					DlmeBasicCharacteristics();
				}
				else if ( dataType == (ushort)ObjectType.DlmeBasicInfo )
				{
					DlmeBasicInfo();
				}
				else if ( dataType == (ushort)ObjectType.DlmeBasicStatistics )
				{
					DlmeBasicStatistics();
				}
				else if ( dataType == (ushort)ObjectType.LastValues )
				{
					LastValues();
				}
				else if ( dataType == (ushort)ObjectType.LasInfo )
				{
					DlmeLinkMasterInfo();
				}
				else if ( dataType == (ushort)ObjectType.LasStatistics )
				{
					DlmeLinkMasterStatistics();
				}
				else if ( dataType == (ushort)ObjectType.LasScheduleListCharacteristics )
				{
					LinkScheduleListCharacteristics();
				}
				else if ( dataType == (ushort)ObjectType.LasScheduleDescriptor )
				{
					ScheduleDescriptor();
				}
				else if ( dataType == (ushort)ObjectType.PlmeBasicCharacteristics )
				{
					PlmeBasicCharacteristics();
				}
				else if ( dataType == (ushort)ObjectType.PlmeBasicInfo )
				{
					PlmeBasicInfo();
				}
				else if ( dataType == (ushort)ObjectType.MmeWireStatistics )
				{
					MmeWireStatistics();
				}
				else if ( dataType == (ushort)ObjectType.DlmeLinkSettings )
				{
					DlmeLinkSettings();
				}
				else
				{
					HandleOtherDataType();
				}
				
			}//lock
			
		}//createChildren()

		private void BlockAttrs()
		{
			lock (SyncRoot) {
				SetName("BLOCK");
				short relIdx = 0x01;

				AddChild(new Parameter(this, "BLOCK_TAG", index, relIdx++, 32, ParameterType.VisibleString));
				AddChild(new Parameter(this, "DD_MEMBER_ID", index, relIdx++, 4, ParameterType.Unsigned));
				AddChild(new Parameter(this, "DD_ITEM_ID", index, relIdx++, 4, ParameterType.Unsigned));
				AddChild(new Parameter(this, "DD_REVISION", index, relIdx++, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "PROFILE", index, relIdx++, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "PROFILE_REVISION", index, relIdx++, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "EXECUTION_TIME", index, relIdx++, 4, ParameterType.Unsigned));
				AddChild(new Parameter(this, "PERIOD_OF_EXECUTION", index, relIdx++, 4, ParameterType.Unsigned));
				AddChild(new Parameter(this, "NUMBER_OF_PARAMETERS", index, relIdx++, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "NEXT_BLOCK_TO_EXECUTE", index, relIdx++, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "STARTING_OD_INDEX_OF_VIEWS", index, relIdx++, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "NUMBER_OF_VIEW_3", index, relIdx++, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "NUMBER_OF_VIEW_4", index, relIdx++, 1, ParameterType.Unsigned));

				size = 62;
			}
		}

		private void ValueStatus(ParameterType valueType, sbyte dataSize)
		{
			lock (SyncRoot) {
				AddChild(new Parameter(this, "STATUS", index, 1, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "VALUE", index, 2, dataSize, valueType));
				size = 1 + dataSize;
			}
		}

		private void Scaling()
		{
			lock (SyncRoot) {
				SetName("SCALING");
				AddChild(new Parameter(this, "EU_100", index, 1, 4, ParameterType.Float));
				AddChild(new Parameter(this, "EU_0", index, 2, 4, ParameterType.Float));
				AddChild(new Parameter(this, "UNITS_INDEX", index, 3, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "DECIMAL", index, 4, 1, ParameterType.Integer));
				size = 11;
			}
		}

		private void ModeBlk()
		{
			lock (SyncRoot) {
				SetName("MODE_BLK");
				AddChild(new Parameter(this, "TARGET", index, 1, 1, ParameterType.BitString));
				AddChild(new Parameter(this, "ACTUAL", index, 2, 1, ParameterType.BitString));
				AddChild(new Parameter(this, "PERMITTED", index, 3, 1, ParameterType.BitString));
				AddChild(new Parameter(this, "NORMAL", index, 4, 1, ParameterType.BitString));
				size = 4;
			}
		}

		private void AccessPermissions()
		{
			lock (SyncRoot) {
				SetName("ACCESS_PERMISSIONS");
				AddChild(new Parameter(this, "GRANT", index, 1, 1, ParameterType.BitString));
				AddChild(new Parameter(this, "DENY", index, 2, 1, ParameterType.BitString));
				size = 2;
			}
		}

		private void Alarm(ParameterType valueType, sbyte dataSize)
		{
			lock (SyncRoot) {
				AddChild(new Parameter(this, "UNACKNOWLEDGED", index, 1, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "ALARM_STATE", index, 2, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "TIMESTAMP", index, 3, 8, ParameterType.TimeValue));
				AddChild(new Parameter(this, "SUBCODE", index, 4, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "VALUE", index, 5, dataSize, valueType));
				size = 12 + dataSize;
			}
		}

		private void EventUpdate()
		{
			lock (SyncRoot) {
				SetName("EVENT_UPDATE");
				AddChild(new Parameter(this, "UNACKNOWLEDGED", index, 1, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "UPDATESTATE", index, 2, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "TIMESTAMP", index, 3, 8, ParameterType.TimeValue));
				AddChild(new Parameter(this, "STATIC_REVISION", index, 4, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "RELATIVE_INDEX", index, 5, 2, ParameterType.Unsigned));
				size = 14;
			}
		}

		private void AlarmSummary()
		{
			lock (SyncRoot) {
				SetName("ALARM_SUMMARY");
				AddChild(new Parameter(this, "CURRENT", index, 1, 2, ParameterType.BitString));
				AddChild(new Parameter(this, "UNACKNOWLEDGED", index, 2, 2, ParameterType.BitString));
				AddChild(new Parameter(this, "UNREPORTED", index, 3, 2, ParameterType.BitString));
				AddChild(new Parameter(this, "DISABLED", index, 4, 2, ParameterType.BitString));
				size = 8;
			}
		}
		private void Alert(ParameterType valueType, sbyte dataSize)
		{
			lock (SyncRoot) {
				// common
				AlertCommon();

				// sub-specific
				AddChild(new Parameter(this, "SUBCODE", index, 8, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "VALUE", index, 9, dataSize, valueType));
				AddChild(new Parameter(this, "RELATIVE_INDEX", index, 10, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "UNIT_INDEX", index, 11, 2, ParameterType.Unsigned));

				size += 2 + dataSize + 2 + 2;
			}
		}

		private void AlertCommon()
		{
			// Note that AlertAnalog and AlertDiscrete share a similar common
			// structural length, where AlertUpdate has a slightly different
			// length.  Because we dynamically build the record as a "linked
			// list of references" we will compute the length dynamically too.
			short relIdx = 0x01;

			AddChild(new Parameter(this, "BLOCK_INDEX", index, relIdx++, 2, ParameterType.Unsigned));
			AddChild(new Parameter(this, "ALERT_KEY", index, relIdx++, 1, ParameterType.Unsigned));
			AddChild(new Parameter(this, "STANDARD_TYPE", index, relIdx++, 1, ParameterType.Unsigned));
			AddChild(new Parameter(this, "MFR_TYPE", index, relIdx++, 1, ParameterType.Unsigned));
			AddChild(new Parameter(this, "MESSAGE_TYPE", index, relIdx++, 1, ParameterType.Unsigned));
			AddChild(new Parameter(this, "PRIORITY", index, relIdx++, 1, ParameterType.Unsigned));
			AddChild(new Parameter(this, "TIMESTAMP", index, relIdx++, 8, ParameterType.TimeValue));

			size = 15;
		}
		private void AlertUpdate()
		{
			lock (SyncRoot) {
				SetName("ALERT_UPDATE");
				AlertCommon();

				AddChild(new Parameter(this, "STATIC_REVISION", index, 8, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "RELATIVE_INDEX", index, 9, 2, ParameterType.Unsigned));

				size += 4;
			}
		}

		private void Trend(ParameterType valueType, sbyte dataSize)
		{
			lock (SyncRoot) {
				short relIdx = 0x01;

				AddChild(new Parameter(this, "BLOCK_INDEX", index, relIdx++, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "PARAMETER_RELATIVE_INDEX", index, relIdx++, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "SAMPLE_TYPE", index, relIdx++, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "SAMPLE_INTERVAL", index, relIdx++, 4, ParameterType.Unsigned));
				AddChild(new Parameter(this, "LAST_UPDATE", index, relIdx++, 8, ParameterType.TimeValue));

				for (sbyte i = 0x01; i <= 16; ++i)
				{
					AddChild(new Parameter(this, "STATUS_" + i, index, relIdx++, 1, ParameterType.Unsigned));
				}

				for (sbyte i = 0x01; i <= 16; ++i)
				{
					AddChild(new Parameter(this, "SAMPLES_" + i, index, relIdx++, dataSize, valueType));
				}

				size = 33 + (16 * dataSize);
			}
		}

		private void FBLink()
		{
			lock (SyncRoot) {
				SetName("FB_LINK");
				AddChild(new Parameter(this, "LOCAL_INDEX", index, 1, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "VCR_NUMBER", index, 2, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "REMOTE_INDEX", index, 3, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "SERVICE_OPERATION", index, 4, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "STALE_COUNT_LIMIT", index, 5, 1, ParameterType.Unsigned));
				size = 8;
			}
		}

		private void Simulate(ParameterType valueType, sbyte dataSize)
		{
			lock (SyncRoot) {
				AddChild(new Parameter(this, "SIMULATE_STATUS", index, 1, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "SIMULATE_VALUE", index, 2, dataSize, valueType));
				AddChild(new Parameter(this, "TRANSDUCER_STATUS", index, 3, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "TRANSDUCER_VALUE", index, 4, dataSize, valueType));
				AddChild(new Parameter(this, "SIMULATE_EN/DISABLE", index, 5, 1, ParameterType.Unsigned));
				size = 1 + dataSize + 1 + dataSize + 1;
			}
		}
		private void Test()
		{
			lock (SyncRoot) {
				SetName("TEST");

				short relIndex = 1;

				AddChild(new Parameter(this, "VALUE_" + relIndex, index, relIndex++, 1, ParameterType.Boolean));
				AddChild(new Parameter(this, "VALUE_" + relIndex, index, relIndex++, 1, ParameterType.Integer));
				AddChild(new Parameter(this, "VALUE_" + relIndex, index, relIndex++, 2, ParameterType.Integer));
				AddChild(new Parameter(this, "VALUE_" + relIndex, index, relIndex++, 4, ParameterType.Integer));
				AddChild(new Parameter(this, "VALUE_" + relIndex, index, relIndex++, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "VALUE_" + relIndex, index, relIndex++, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "VALUE_" + relIndex, index, relIndex++, 4, ParameterType.Unsigned));
				AddChild(new Parameter(this, "VALUE_" + relIndex, index, relIndex++, 4, ParameterType.Float));
				AddChild(new Parameter(this, "VALUE_" + relIndex, index, relIndex++, 32, ParameterType.VisibleString));
				AddChild(new Parameter(this, "VALUE_" + relIndex, index, relIndex++, 32, ParameterType.OctetString));
				AddChild(new Parameter(this, "VALUE_" + relIndex, index, relIndex++, 7, ParameterType.Date));
				AddChild(new Parameter(this, "VALUE_" + relIndex, index, relIndex++, 6, ParameterType.Time));
				AddChild(new Parameter(this, "VALUE_" + relIndex, index, relIndex++, 6, ParameterType.Duration));
				AddChild(new Parameter(this, "VALUE_" + relIndex, index, relIndex++, 2, ParameterType.BitString));
				AddChild(new Parameter(this, "VALUE_" + relIndex, index, relIndex++, 8, ParameterType.TimeValue));

				size = 112;
			}
		}

		private void Action()
		{
			lock (SyncRoot) {
				SetName("ACTION - INSTANTIATE/DELETE");
				AddChild(new Parameter(this, "ACTION", index, 1, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "FUNCTION", index, 2, 4, ParameterType.Unsigned));
				AddChild(new Parameter(this, "OCCURRENCE", index, 3, 2, ParameterType.Unsigned));
				size = 7;
			}
		}
		
		private void VfdRefEntry()
		{
			lock (SyncRoot) {
				SetName("VFD_REF_ENTRY");
				AddChild(new Parameter(this, "VFD_REF", index, 1, 4, ParameterType.Unsigned));
				AddChild(new Parameter(this, "VFD_TAG", index, 2, 32, ParameterType.VisibleString));
				size = 36;
			}
		}

		private void FbStartEntry()
		{
			lock (SyncRoot) {
				SetName("FB_START_ENTRY");
				AddChild(new Parameter(this, "START_TIME_OFFSET", index, 1, 4, ParameterType.Unsigned));
				AddChild(new Parameter(this, "FB_OBJECT_INDEX", index, 2, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "VFD_REF", index, 3, 4, ParameterType.Unsigned));
				size = 10;
			}
		}

		private void StackCapabilities()
		{
			lock (SyncRoot) {
				SetName("STACK_CAPABILITIES");
				AddChild(new Parameter(this, "FAS_AR_TYPE_AND_ROLE_SUPPORTED", index, 1, 4, ParameterType.OctetString));
				AddChild(new Parameter(this, "MAX_DLSAP_ADDRESSES_SUPPORTED", index, 2, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "MAX_DLSCEP_ADDRESSES_SUPPORTED", index, 3, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "DLCEP_DELIVERY_FEATURES_SUPPORTED", index, 4, 1, ParameterType.OctetString));
				AddChild(new Parameter(this, "VERSION_OF_NM_SPEC_SUPPORTED", index, 5, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "AGENT_FUNCTIONS_SUPPORTED", index, 6, 1, ParameterType.OctetString));
				AddChild(new Parameter(this, "FMS_FEATURES_SUPPORTED", index, 7, 8, ParameterType.BitString));
		
				size = 20;

			}
		}

		private void ListCharacteristics()
		{
			lock (SyncRoot) {
				SetName("LIST_CHARACTERISTICS");
				AddChild(new Parameter(this, "VERSION", index, 1, 4, ParameterType.Unsigned));
				AddChild(new Parameter(this, "MAX_ENTRIES", index, 2, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "NUM_PERMANENT_ENTRIES", index, 3, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "NUM_CURRENTLY_UNCONFIGURED", index, 4, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "FIRST_UNCONFIGURED_ENTRY", index, 5, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "DYNAMIC_SUPPORTED_FLAG", index, 6, 1, ParameterType.Boolean));
				AddChild(new Parameter(this, "STATISTICS_SUPPORTED", index, 7, 1, ParameterType.OctetString));
				AddChild(new Parameter(this, "NUM_OF_STATISTICS_ENTRIES", index, 8, 2, ParameterType.Unsigned));
				size = 16;
			}
		}

		private void VcrStaticEntry()
		{
			lock (SyncRoot) {
				SetName("VCR_STATIC_ENTRY");
				AddChild(new Parameter(this, "FAS_AR_TYPE_AND_ROLE", index, 1, 1, ParameterType.OctetString));
				AddChild(new Parameter(this, "FAS_DLL_LOCAL_ADDR", index, 2, 4, ParameterType.Unsigned));
				AddChild(new Parameter(this, "FAS_DLL_CONFIGURED_REMOTE_ADDR", index, 3, 4, ParameterType.Unsigned));
				AddChild(new Parameter(this, "FAS_DLL_SDAP", index, 4, 1, ParameterType.OctetString));
				AddChild(new Parameter(this, "FAS_DLL_MAX_CONFIRM_DELAY_ON_CONNECT", index, 5, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "FAS_DLL_MAX_CONFIRM_DELAY_ON_DATA", index, 6, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "FAS_DLL_MAX_DLSDU_SIZE", index, 7, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "FAS_DLL_RESIDUAL_ACTIVITY_SUPPORTED", index, 8, 1, ParameterType.Boolean));
				AddChild(new Parameter(this, "FAS_DLL_TIMELINESS_CLASS", index, 9, 1, ParameterType.OctetString));
				AddChild(new Parameter(this, "FAS_DLL_PUBLISHER_TIME_WINDOW_SIZE", index, 10, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "FAS_DLL_PUBLISHER_SYNCHORONIZING_DLCEP", index, 11, 4, ParameterType.Unsigned));
				AddChild(new Parameter(this, "FAS_DLL_SUBSCRIBER_TIME_WINDOW_SIZE", index, 12, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "FAS_DLL_SUBSCRIBER_SYNCHORONIZING_DLCEP", index, 13, 4, ParameterType.Unsigned));
				AddChild(new Parameter(this, "FMS_VFD_ID", index, 14, 4, ParameterType.Unsigned));
				AddChild(new Parameter(this, "FMS_MAX_OUTSTANDING_SERVICES_CALLING", index, 15, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "FMS_MAX_OUTSTANDING_SERVICES_CALLED", index, 16, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "FMS_FEATURES_SUPPORTED", index, 17, 8, ParameterType.BitString));
				size = 44;
			}
		}

		private void VcrDynamicEntry()
		{
			lock (SyncRoot) {
				SetName("VCR_DYNAMIC_ENTRY");
				AddChild(new Parameter(this, "FMS_STATE", index, 1, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "FMS_ACTUAL_MAX_OUTSTANDING_SERVICES_CALLING", index, 2, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "FMS_ACTUAL_MAX_OUTSTANDING_SERVICES_CALLED", index, 3, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "FMS_OUTSTANDING_SERVICES_COUNTER_CALLING", index, 4, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "FMS_OUTSTANDING_SERVICES_COUNTER_CALLED", index, 5, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "FAS_STATE", index, 6, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "FAS_DLL_ACTUAL_REMOTE_ADDRESS", index, 7, 4, ParameterType.Unsigned));
				AddChild(new Parameter(this, "FAS_DLL_MAX_SENDING_QUEUE_PEPTH", index, 8, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "FAS_DLL_MAX_RECEIVING_QUEUE_PEPTH", index, 9, 1, ParameterType.Unsigned));
				size = 12;
			}
		}

		private void VcrStatisticsEntry()
		{
			lock (SyncRoot) {
				SetName("VCR_STATISTICS_ENTRY");
				AddChild(new Parameter(this, "VCR_STATIC_ENTRY_OD_INDEX", index, 1, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "CLEAR_VCR_STATISTICS", index, 2, 1, ParameterType.Boolean));
				AddChild(new Parameter(this, "FAS_NUM_OF_ABORTS_CTR", index, 3, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "FAS_LOCALLY_GENERATED_LAST_ABORTED", index, 4, 1, ParameterType.Boolean));
				AddChild(new Parameter(this, "FAS_REASON_LAST_ABORTED", index, 5, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "DLL_NUM_OF_DTPDUS_SENT", index, 6, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "DLL_NUM_OF_DTPDUS_RECEIVED", index, 7, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "DLL_NUM_OF_DATA_TRANSFER_TIMEOUT_FAILURES", index, 8, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "DLL_NUM_OF_RCVR_QU_FULL_DI_DATA_FAILURES", index, 9, 2, ParameterType.Unsigned));
				size = 16;
			}
		}

		private void DlmeBasicCharacteristics()
		{
			lock (SyncRoot) {
				SetName("DLME_BASIC_CHARACTERISTICS");
				AddChild(new Parameter(this, "VERSION", index, 1, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "BASIC_STATISTICS_SUPPORTED_FLAG", index, 2, 1, ParameterType.Boolean));
				AddChild(new Parameter(this, "DL_OPERAT_FUNCTIONAL_CLASS", index, 3, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "DL_DEVICE_CONFORMANCE", index, 4, 4, ParameterType.OctetString));
				size = 7;
			}
		}

		private void DlmeBasicInfo()
		{
			lock (SyncRoot) {
				SetName("DLME_BASIC_INFO");
				AddChild(new Parameter(this, "SLOT_TIME", index, 1, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "PER_DLPDU_PHL_OVERHEAD", index, 2, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "MAX_RESPONSE_DELAY", index, 3, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "THIS_NODE", index, 4, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "THIS_LINK", index, 5, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "MIN_INTER_PDU_DELAY", index, 6, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "TIME_SYNC_CLASS", index, 7, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "PREAMBLE_EXTENSION", index, 8, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "POST_TRANS_GAP_EXTENSION", index, 9, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "MAX_INTER_CHAN_SIGNAL_SKEW", index, 10, 1, ParameterType.Unsigned));
				size = 12;
			}
		}

		private void DlmeBasicStatistics()
		{
			lock (SyncRoot) {
				SetName("DLME_BASIC_STATISTICS");
				AddChild(new Parameter(this, "NUM_OF_DLPDU_TRANSMITTED", index, 1, 4, ParameterType.Unsigned));
				AddChild(new Parameter(this, "NUM_OF_GOOD_DLPDU_RECEIVED", index, 2, 4, ParameterType.Unsigned));
				AddChild(new Parameter(this, "NUM_OF_PARTIAL_RECEIVED_DLPDU", index, 3, 4, ParameterType.Unsigned));
				AddChild(new Parameter(this, "NUM_OF_FCS_FAILURES", index, 4, 4, ParameterType.Unsigned));
				AddChild(new Parameter(this, "NUM_OF_NODE_TIME_OFFSET_DISCONTINUOUS_CHANGES", index, 5, 4, ParameterType.Unsigned));
				size = 20;
			}
		}

		private void LastValues()
		{
			lock (SyncRoot) {
				SetName("LAST_VALUES");
				AddChild(new Parameter(this, "FRAME_CONTROL_OCTET", index, 1, 1, ParameterType.OctetString));
				AddChild(new Parameter(this, "ADDRESS_SUBFIELDS", index, 2, 8, ParameterType.OctetString));
				AddChild(new Parameter(this, "FRAME_CONTROL_OCTET_N-1", index, 3, 1, ParameterType.OctetString));
				AddChild(new Parameter(this, "ADDRESS_SUBFIELDS_N-1", index, 4, 8, ParameterType.OctetString));
				AddChild(new Parameter(this, "FRAME_CONTROL_OCTET_N-2", index, 5, 1, ParameterType.OctetString));
				AddChild(new Parameter(this, "ADDRESS_SUBFIELDS_N-2", index, 6, 8, ParameterType.OctetString));
				AddChild(new Parameter(this, "FRAME_CONTROL_OCTET_N-3", index, 7, 1, ParameterType.OctetString));
				AddChild(new Parameter(this, "ADDRESS_SUBFIELDS_N-3", index, 8, 8, ParameterType.OctetString));
				size = 36;
			}
		}

		private void DlmeLinkMasterInfo()
		{
			lock (SyncRoot) {
				SetName("DLME_LINK_MASTER_INFO");
				AddChild(new Parameter(this, "MAX_SCHEDULING_OVERHEAD", index, 1, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "DEF_MIN_TOKEN_DELEG_TIME", index, 2, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "DEF_TOKEN_HOLD_TIME", index, 3, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "TARGET_TOKEN_ROT_TIME", index, 4, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "LINK_MAINT_TOK_HOLD_TIME", index, 5, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "TIME_DISTRIBUTION_PERIOD", index, 6, 4, ParameterType.Unsigned));
				AddChild(new Parameter(this, "MAXIMUM_INACTIVITY_TO_CLAIM_LAS_DELAY", index, 7, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "LAS_DATABASE_STATUS_SPDU_DISTIBUTION_PERIOD", index, 8, 2, ParameterType.Unsigned));
				size = 17;
			}
		}

		private void DlmeLinkMasterStatistics()
		{
			lock (SyncRoot) {
				SetName("DLME_LINK_MASTER_STATISTICS");
				AddChild(new Parameter(this, "NUM_LAS_ROLE_DELEG/CLAIM/DELEG_TOKEN_HOLD_TIMEOUT", index, 1, 2, ParameterType.Unsigned));
				size = 2;
			}
		}

		private void LinkScheduleListCharacteristics()
		{
			lock (SyncRoot) {
				SetName("LINK_SCHEDULE_LIST_CHARACTERISTICS");
				AddChild(new Parameter(this, "NUM_OF_SCHEDULES", index, 1, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "NUM_OF_SUB_SCHEDULES_PER_SCHEDULE", index, 2, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "ACTIVE_SCHEDULE_VERSION", index, 3, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "ACTIVE_SCHEDULE_OD_INDEX", index, 4, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "ACTIVE_SCHEDULE_STARTING_TIME", index, 5, 8, ParameterType.TimeValue));
				size = 14;
			}
		}

		private void ScheduleDescriptor()
		{
			lock (SyncRoot) {
				SetName("SCHEDULE_DESCRIPTOR");
				AddChild(new Parameter(this, "VERSION", index, 1, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "MACROCYCLE_DURATION", index, 2, 4, ParameterType.Unsigned));
				AddChild(new Parameter(this, "TIME_RESOLUTION", index, 3, 2, ParameterType.Unsigned));
				size = 8;
			}
		}

		private void PlmeBasicCharacteristics()
		{
			lock (SyncRoot) {
				SetName("PLME_BASIC_CHARACTERISTICS");
				AddChild(new Parameter(this, "CHANNEL_STATISTICS_SUPPORTED", index, 1, 1, ParameterType.OctetString));
				AddChild(new Parameter(this, "MEDIUM_AND_DATA_RATES_SUPPORTED", index, 2, 8, ParameterType.OctetString));
				AddChild(new Parameter(this, "LEC_VERSION", index, 3, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "NUM_OF_CHANNELS", index, 4, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "POWER_MODE", index, 5, 1, ParameterType.Unsigned));
				size = 13;
			}
		}

		private void PlmeBasicInfo()
		{
			lock (SyncRoot) {
				SetName("PLME_BASIC_INFO");
				AddChild(new Parameter(this, "INTERFACE_MODE", index, 1, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "LOOP_BACK_MODE", index, 2, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "XMIT_ENABLED", index, 3, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "RCV_ENABLED", index, 4, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "PREFERRED_RECEIVE_CHANNEL", index, 5, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "MEDIA_TYPE_SELECTED", index, 6, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "RECEIVE_SELECT", index, 7, 1, ParameterType.Unsigned));
				size = 7;
			}
		}

		private void MmeWireStatistics()
		{
			lock (SyncRoot) {
				SetName("MME_WIRE_STATISTICS");
				AddChild(new Parameter(this, "CHANNEL_NUMBER", index, 1, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "TOTAL_GOOD_MSGS_SENT", index, 2, 4, ParameterType.Unsigned));
				AddChild(new Parameter(this, "TOTAL_GOOD_MSGS_RCVD", index, 3, 4, ParameterType.Unsigned));
				AddChild(new Parameter(this, "NUM_OF_JABBER_FAULTS", index, 4, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "NUM_OF_INTERN_AND_JABBER_FAULTS", index, 5, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "NUM_END_ACTIVITY_BEFORE_END_DATA", index, 6, 2, ParameterType.Unsigned));
				size = 15;
			}
		}

		private void DlmeLinkSettings()
		{
			lock (SyncRoot) {
				SetName("DLME_LINK_SETTINGS");
				AddChild(new Parameter(this, "SLOT_TIME", index, 1, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "PER_DLPDU_PHL_OVERHEAD", index, 2, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "MAX_RESPONSE_DELAY", index, 3, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "FIRST_UNPOLLED_NODE_ID", index, 4, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "THIS_LINK", index, 5, 2, ParameterType.Unsigned));
				AddChild(new Parameter(this, "MIN_INTER_PDU_DELAY", index, 6, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "NUM_CONSEC_UNPOLLED_NODE_ID", index, 7, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "PREAMBLE_EXTENSION", index, 8, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "POST_TRANS_GAP_EXTENSION", index, 9, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "MAX_INTER_CHAN_SIGNAL_SKEW", index, 10, 1, ParameterType.Unsigned));
				AddChild(new Parameter(this, "TIME_SYNC_CLASS", index, 11, 1, ParameterType.Unsigned));
				size = 13;
			}
		}

		private void HandleOtherDataType()
		{
			lock (SyncRoot) {
				SetName("Record");
				Vfd vfd = (Vfd)GetAncestor(typeof(Vfd));
				if (vfd == null)
				{
					throw new FieldbusException("Failed getting ancestor Vfd in ParameterRecord handle data type.");
				}
				byte[] rawValue = vfd.ReadObject(dataType, false);
			
				if (rawValue != null)
				{
					MemoryStream	stream = null;
					BinaryReader	reader = null;

					sbyte objectCode = 0;
					ushort compoundDataType;
					byte dataSize;
					byte numberOfElm;

					try
					{
						// instantiate processing component
						stream = new MemoryStream(rawValue);
						reader = new BinaryReader(stream);

						// initializing our "view" of the stack's response
						reader.BaseStream.Position = 0;

						// assume first byte is object code (record)
						objectCode = reader.ReadSByte();

						if (objectCode == (int)RecordObject.RecordCompound)
						{
							// assume next byte is the number of subentries in the dictionary object
							numberOfElm = reader.ReadByte();

							for (int i = 0; i < numberOfElm; i++)
							{
								// assume the next two bytes are the data type associated with this
								// sub-element and the following byte is the length 
								compoundDataType = (ushort)System.Net.IPAddress.NetworkToHostOrder((short)reader.ReadUInt16());
								dataSize = reader.ReadByte();

								// The best we can do here is determine the DD reference
								ParameterType ddReference = Utilities.ConvertToParameterType(compoundDataType);			

								string paramName = System.Enum.GetName(typeof(ParameterType), (int)ddReference);			
								
								// add the child node to this node
								AddChild(new Parameter(this, paramName, index, i + 1, (sbyte)dataSize, ddReference));

								// account for size in ourselves
								size += dataSize;
							}
						}
						else
						{
							throw new ArgumentException(string.Format(
								"Parameter Record does not handle "
								+ "datatype:{0}, object code:{1}.", dataType, objectCode));
						}
					}
					finally
					{
						#region Clean-up!
						if (reader != null)
							reader.Close();
						if (stream != null)
							stream.Close();
						#endregion
					}
				}//if
			}//lock
			
		} // handleOtherDataType()
		
		public object[] ReadValues()
		{
        
			MemoryStream	stream = null;
			BinaryReader	reader = null;
        
			lock (SyncRoot)
			{
				byte[] rawValue = ReadRawValues();

				if (rawValue != null)
				{
					try
					{
						// instantiate processing component
						stream = new MemoryStream(rawValue);
						reader = new BinaryReader(stream);

						// initializing our "view" of the stack's response
						reader.BaseStream.Position = 0;

						int arraySize = Children.Count;
						Parameter[] parameters = new Parameter[arraySize];
						Children.CopyTo(parameters, 0);
						object[] retVal = new object[arraySize];

						for (int i = 0; i < parameters.Length; i++)
						{
							// iterate over each child node in turn
							// to parse the value and assign it a 
							// return value element
							retVal[i] = parameters[i].ReadValue(reader);
						}

						return retVal;
					}
					finally
					{
						#region Clean-up!
						if (reader != null)
							reader.Close();
						if (stream != null)
							stream.Close();
						#endregion
					}
				}//if
			}//lock

			// else, we (like everyone else)
			// have failed!
			return null;

		}//readValues()
	
		public void WriteValues(Object[] values)
		{
			int arraySize = Children.Count;
			if (values.Length != arraySize)
				throw new FieldbusException(
					string.Format("Values lenght {0} does not "
					+ "match with number of elements {1} in "
					+ "writing ParameterRecord values.", values.Length, arraySize));

			lock (SyncRoot)
			{
				Parameter[] parameters = new Parameter[arraySize];
				Children.CopyTo(parameters, 0);

				for (int i = 0; i < parameters.Length; i++)
				{
					parameters[i].WriteValue(values[i]);
				}
			}//lock
		} // WriteValues

		public byte[] ReadRawValues()
		{
			lock (SyncRoot)
			{
				return ReadFromIndex(index);
			}
		} //ReadRawValues

		public void WriteRawValues(byte[] values) 
		{
			lock (SyncRoot)
			{
				WriteToIndex(index, values);
			}
		} // WriteRawValues

		public int Size
		{
			get { return size; }
		}

		#region IFdaParameter Members

		int IFdaParameter.Size
		{
			get { return size; }
		}

		#endregion
	}
}
