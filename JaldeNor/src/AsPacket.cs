/*
 * Holds only nested enums and an empty constructor, which give names to reader commands, scan
 * modes, buzzer and vibrator states, session and mask settings, memory banks, result codes and
 * barcode types. Some enums set an explicit value on every member. The others take ordinals from
 * declaration order starting at 0, so reordering their members changes the numbers they stand for.
 */
namespace JaldeNor
{
	/// <summary>
	/// 蓝牙指令
	/// </summary>
	public class AsPacket
	{

		/// <summary>
		/// 阅读器命令
		/// </summary>
		public enum CommandType
		{
			/// <summary>
			/// Every command code fits in one byte, but the enum's underlying type is int, so
			/// putting one into a byte buffer needs an explicit cast.
			/// </summary>
			CommandInventory = 0x66,
			CommandStop = 0x73,
			CommandDecodeStart = 0x64,
			CommandBuzzerStart = 0x75,
			CommandDecodeStop = 0x65,
		} ;
			
		public enum ScanMode
		{
			/// <summary>
			/// Both values are explicit, so RFID is 0 and barcode is 1 whatever order they are
			/// declared in.
			/// </summary>
			RFIDScanMode = 0,
			BarcodeScanMode = 1,
		};

		/// <summary>
		/// 蜂鸣器状态
		/// </summary>
		public enum BuzzerState
		{
			/// <summary>
			/// Implicit ordinals apply here: Off is 0, Low is 1 and High is 2.
			/// </summary>
			Buzzer_Off,
			Buzzer_Low,
			Buzzer_High
		} ;

		/// <summary>
		/// 震动状态
		/// </summary>
		public enum VibratorState
		{
			Vibrator_Off,
			Vibrator_On
		} ;
			
		/// <summary>
		/// 会话类型
		/// </summary>
		public enum SessionType
		{
			/// <summary>
			/// S0 through S3 take the values 0 through 3 from their position.
			/// </summary>
			Session_S0,
			Session_S1,
			Session_S2,
			Session_S3
		};

		/// <summary>
		/// 会话标签
		/// </summary>
		public enum SessionFlag
		{
			/// <summary>
			/// A is 0, B is 1 and AB is 2.
			/// </summary>
			SessionFlag_A,
			SessionFlag_B,
			SessionFlag_AB
		} ;
			

		/// <summary>
		/// 属性类型
		/// </summary>
		public enum PropertyType
		{
			/// <summary>
			/// Codes are unique within this enum. Several also appear in CommandType, for example
			/// 0x66, 0x73, 0x64 and 0x75, so a raw byte cannot tell which enum it came from without
			/// context.
			/// </summary>
			PropertyContinuousMode = 0x63,
			PropertyBuzzer = 0x62,
			PropertyVibrator = 0x71,

			PropertyMaskType= 0x57,
			PropertyEpcMaskData = 0x44,
			PropertyEpcMask = 0x64,
			PropertyEpcMaskMode = 0x75,
			PropertyMaskUsed = 0x45,
			PropertyMaskTarget = 0x54,
			PropertyMaskAction = 0x41,
			PropertyMaskBank = 0x42,
			PropertyMaskOffset = 0x4F,
			PropertyMask = 0x4D,
			PropertyUseSelectionMask = 0x55,
			PropertyInventorySession = 0x73,
			PropertySessionFlag = 0x66,
			PropertySessionFlagAorB = 0xF8,

			PropertyInitSuccess = 0xFF,

			PropertyPowerGain = 0x70,
		} ;

		/// <summary>
		/// 掩码类型
		/// </summary>
		public enum MaskType
		{
			/// <summary>
			/// NO_MASK is 0, so a default-initialized MaskType field means no mask.
			/// </summary>
			MaskType_NO_MASK,
			MaskType_Selection,
			MaskType_EPC
		};

		/// <summary>
		/// 掩码目标
		/// </summary>
		public enum MaskTargetType
		{
			/// <summary>
			/// S0 to S3 get 0 to 3, the same numbers as SessionType's members, and SL follows as 4.
			/// </summary>
			MaskTarget_S0,
			MaskTarget_S1,
			MaskTarget_S2,
			MaskTarget_S3,
			MaskTarget_SL
		};		
		/// <summary>
		/// 掩码执行动作 操作SelFlag 存在(A) 不存在(N)
		/// </summary>
		public enum MaskActionType
		{
			/// <summary>
			/// The eight actions take the values 0 through 7 in declaration order.
			/// </summary>
			MaskAction_AB,
			MaskAction_AN,
			MaskAction_NB,
			MaskAction_MN,
			MaskAction_BA,
			MaskAction_BN,
			MaskAction_NA,
			MaskAction_NM
		};
		/// <summary>
		/// 掩码选择类型
		/// </summary>
		public enum SelectFlag
		{
			/// <summary>
			/// NotUsed is 0, so an uninitialized SelectFlag field reads as not used.
			/// </summary>
			SelectFlag_NotUsed,				//掩码未使用
			SelectFlag_SL,
			SelectFlag_NOT_SL,				//未找到符合要求的标签执行该操作
			SelectFlag_All					//解码指令对象为所有标签
		};

		/// <summary>
		/// 存储器类型
		/// </summary>
		public enum MemoryBank
		{
			/// <summary>
			/// Reserved is 0, EPC is 1, TID is 2 and User is 3.
			/// </summary>
			Bank_Reserved,
			Bank_EPC,
			Bank_TID,
			Bank_User
		};


		public enum MemoryType
		{
			/// <summary>
			/// Read is 0x00, while write and lock use explicit non-sequential codes.
			/// </summary>
			ReadMemory = 0x00,
			WriteMemory = 0x99,
			LockMemory = 0xaa,
		};

		/// <summary>
		/// 返回包编码
		/// </summary>
		public enum ResultCode
		{
			/// <summary>
			/// All values are explicit and distinct, and they fit in 16 bits. Casting an int that
			/// matches none of them gives an unnamed value, which Enum.IsDefined can detect.
			/// </summary>
			ResultNoError = 0x0000,
			ResultOtherError = 0x0001,

			ResultInvalidParameter = 0xE200,
			ResultGetDataTimeOut = 0xE201,
			ResultSendCommandError = 0xE202,
			ResultOpenDeviceError = 0xE203,
			ResultCloseDeviceError = 0xE204,
			ResultDeviceIsSleep = 0xE205,
			ResultDeviceIsWakeUp = 0xE206,
			ResultExceptionHandling = 0xE207,
			ResultSetAccessPasswordError = 0xE208,
			ResultSendBankError = 0xE209,
			ResultSendOffsetError = 0xE20A,
			ResultSendLengthError = 0xE20B,


			/// <summary>
			/// This member is declared after the 0xE2xx block but is numerically 2, because
			/// explicit values ignore declaration order.
			/// </summary>
			ResultUndefined =  0x0002,
			ResultMemoryOverrun = 0x0003,
			ResultMemoryLocked = 0x0004,
			ResultInsufficientPower = 0x000B,
			ResultNonSpecificError = 0x000F,

			ResultInOperation = 0xE000,
			ResultOutOfRange = 0xE001,
			ResultNotConnected = 0xE100,

			// info read from response data is invalid
			ResultInvalidResponse = 0xE300,

			// firmware not supported the feature
			ResultNotSupportFirmware = 0xEE00,

			ResultTimeout = 0xEFFF,
			ResultHandleMismatch = 0xF001,
			ResultCRCError = 0xF002,
			ResultNoTagReply = 0xF003,
			ResultInvalidPassword = 0xF004,
			ResultZeroKillPassword = 0xF005,
			ResultTagLost = 0xF006,
			ResultCommandFormatError = 0xF007,
			ResultReadCountInvalid = 0xF008,
			ResultOutOfRetries = 0xF009,

			ResultParamError = 0xFFFB,
			ResultBusy = 0xFFFC,	//0xfffc
			ResultInvalidCommand = 0xFFFD,
			ResultLowBattery = 0xFFFE,
			ResultOperationFailed = 0xFFFF,
			/// <summary>
			/// 0xFFF6 is declared after 0xFFFF, and 0x0307 falls outside every other range listed
			/// here.
			/// </summary>
			ResultOverHeated = 0xFFF6,
			ResultModuleOverHeated = 0x0307
		};

		/// <summary>
		/// 条码类型
		/// </summary>
		public enum BarcodeType {
			/// <summary>
			/// Values run from 0 to 61 with no gaps. NoRead, at 0, is the default for an
			/// uninitialized field.
			/// </summary>
			BarcodeTypeNoRead = 0,
			BarcodeTypeAustralianPost = 1,
			BarcodeTypeAztecCode = 2,
			BarcodeTypeBooklandEAN = 3,
			BarcodeTypeBritishPost = 4,
			BarcodeTypeCanadianPost = 5,
			BarcodeTypeChinaPost = 6,
			BarcodeTypeCodabar = 7,
			BarcodeTypeCodablockF = 8,
			BarcodeTypeCode11 = 9,
			BarcodeTypeCode128 = 10,
			BarcodeTypeCode16K = 11,
			BarcodeTypeCode32 = 12,
			BarcodeTypeCode39 = 13,
			BarcodeTypeCode49 = 14,
			BarcodeTypeCode93 = 15,
			BarcodeTypeComposite = 16,
			BarcodeTypeD2of5 = 17,
			BarcodeTypeDataMatrix = 18,
			BarcodeTypeEAN128 = 19,
			BarcodeTypeEAN13 = 20,
			BarcodeTypeEAN13CouponCode = 21,
			BarcodeTypeEAN8 = 22,
			BarcodeTypeI2of5 = 23,
			BarcodeTypeIATA = 24,
			BarcodeTypeISBT128 = 25,
			BarcodeTypeISBT128Concat = 26,
			BarcodeTypeJapanesePost = 27,
			BarcodeTypeKixPost = 28,
			BarcodeTypeKoreaPost = 29,
			BarcodeTypeMacroMicroPDF = 30,
			BarcodeTypeMaxiCode = 31,
			BarcodeTypeMicroPDF = 32,
			BarcodeTypeMSI = 33,
			BarcodeTypeMultipacketFormat = 34,
			BarcodeTypeOCR = 35,
			BarcodeTypeParameterFNC3 = 36,
			BarcodeTypePDF417 = 37,
			BarcodeTypePlanetCode = 38,
			BarcodeTypePlesseyCode = 39,
			BarcodeTypePosiCode = 40,
			BarcodeTypePostnet = 41,
			BarcodeTypeQRCode = 42,
			BarcodeTypeR2of5 = 43,
			BarcodeTypeGS1DataBar = 44,
			BarcodeTypeGS1128 = 45,
			BarcodeTypeScanletWebcode = 46,
			BarcodeTypeTelepen = 47,
			BarcodeTypeTLC39 = 48,
			BarcodeTypeTriopticCode = 49,
			BarcodeTypeUPCA = 50,
			BarcodeTypeUPCE = 51,
			BarcodeTypeVeriCode = 52,
			BarcodeTypeX2of5 = 53,
			BarcodeTypeRSSLimited = 54,
			BarcodeTypeChineseSensible = 55,
			BarcodeTypeCodablockA = 56,
			BarcodeTypeInfoMail = 57,
			BarcodeTypeIntelligentMailBarCode = 58,
			BarcodeTypePostal4i = 59,
			BarcodeTypeNEC2of5 = 60,
			BarcodeTypeRSSExpanded =61,
		};

		/// <summary>
		/// Instances carry no state because every member of the class is a nested enum.
		/// </summary>
		public AsPacket ()
		{
		}
	}
}
