using System;

namespace Velledex.FoundationFieldbus
{
	/// <summary>
	/// Kind of a live list change.
	/// </summary>
	public enum ChangeType
	{
		Added,
		Deleted,
		Updated
	}

	/// <summary>
	/// Level of a log message.
	/// </summary>
	enum LogLevel
	{
		Debug,
		Detail,
		Info,
		Warning,
		Error
	}

	/// <summary>
	/// Values of the resource block RESTART parameter.
	/// </summary>
	public enum RestartLevel
	{
		Run = 1,
		Resource = 2,
		Defaults = 3,
		Processor = 4
	}

	/// <summary>
	/// DD variable types of a parameter.
	/// </summary>
	public enum ParameterType
	{
		Integer = 2,
		Unsigned = 3,
		Float = 4,
		Double = 5,
		Enumerated = 6,
		BitEnumerated = 7,
		Index = 8,
		Ascii = 9,
		PackedAscii = 10,
		Password = 11,
		BitString = 12,
		Date = 13,
		Time = 14,
		DateTime = 15,
		Duration = 16,
		Euc = 17,
		OctetString = 18,
		VisibleString = 19,
		TimeValue = 20,
		Boolean = 21
	}

	/// <summary>
	/// Types of a block.
	/// </summary>
	[Flags]
	public enum BlockType
	{
		None = 0,
		Resource = 1,
		Transducer = 2,
		Function = 4,
		All = 7
	}

	/// <summary>
	/// Block modes, as held after the bits of the MODE_BLK byte are reversed.
	/// </summary>
	[Flags]
	public enum BlockModes
	{
		ROut = 0x01,
		RCas = 0x02,
		Cas = 0x04,
		Auto = 0x08,
		Man = 0x10,
		LO = 0x20,
		IMan = 0x40,
		Oos = 0x80
	}

	/// <summary>
	/// Relative indexes of resource block parameters.
	/// </summary>
	enum ResBlockIndex
	{
		MODE_BLK = 5,
		MANUFAC_ID = 10,
		DEV_TYPE = 11,
		DEV_REV = 12,
		DD_REV = 13
	}

	/// <summary>
	/// Subindexes of MODE_BLK.
	/// </summary>
	enum ModeIndex
	{
		TARGET = 1,
		ACTUAL = 2,
		PERMITTED = 3,
		NORMAL = 4
	}

	/// <summary>
	/// Block execution constants.
	/// </summary>
	enum CntrlConstants
	{
		ACTUAL_TIME_CONVERTER = 32
	}

	/// <summary>
	/// FMS object codes.
	/// </summary>
	enum RecordObject
	{
		DataType = 5,
		RecordCompound = 6,
		SimpleVariable = 7,
		Array = 8,
		Record = 9,
		VariableList = 10
	}

	/// <summary>
	/// FF data structure indexes.
	/// </summary>
	enum ObjectType : ushort
	{
		BlockAttributes = 64,
		ValueAndStatusFloat = 65,
		ValueAndStatusDiscrete = 66,
		ValueAndStatusBitstring = 67,
		Scaling = 68,
		ModeBlock = 69,
		AccessPermissions = 70,
		AlarmFloat = 71,
		AlarmDiscrete = 72,
		EventUpdate = 73,
		AlarmSummary = 74,
		AlertAnalog = 75,
		AlertDiscrete = 76,
		AlertUpdate = 77,
		TrendFloat = 78,
		TrendDiscrete = 79,
		TrendBitstring = 80,
		FBLink = 81,
		SimulateFloat = 82,
		SimulateDiscrete = 83,
		SimulateBitstring = 84,
		Test = 85,
		Action = 86,
		VfdRefEntry = 87,
		FBStartEntry = 88,
		SmStackCapabilities = 95,
		SmListCharacteristics = 96,
		SmVcrStaticEntry = 97,
		SmVcrDynamicEntry = 98,
		SmVcrStatisticsEntry = 99,
		DlmeBasicCharacteristics = 100,
		DlmeBasicInfo = 101,
		DlmeBasicStatistics = 102,
		LastValues = 103,
		LasInfo = 104,
		LasStatistics = 105,
		LasScheduleListCharacteristics = 106,
		LasScheduleDescriptor = 107,
		PlmeBasicCharacteristics = 108,
		PlmeBasicInfo = 109,
		MmeWireStatistics = 110,
		DlmeLinkSettings = 111
	}
}
