/*
 * Counts local printers whose port belongs to the monitor named in TARGET_PORTNAME.
 * GetSelectPortCount first calls EnumMyPrintPortInfo, which calls EnumMyPrintPortInfoCount to
 * count matching ports and then enumerates the ports again to collect their names into an array of
 * that size. GetSelectPortCount then enumerates local printers, opens each one, and counts the
 * printers whose port name appears in that array. Every spooler enumeration uses the same two-call
 * pattern: a zero-size call that fails and reports the needed byte count, then a call with a
 * buffer of that size.
 */
using System;
using System.Runtime.InteropServices;

namespace ompMonCount
{

	internal class SearchMonitor
	{
		// API宣言
		#region Constant

		// Flag
		private const int DM_OUT_BUFFER = 2;
		private const int DM_IN_PROMPT = 4;

		// FLAG
		private const int PRINTER_ACCESS_ADMINISTER = 0x00000004;
		private const int PRINTER_STATUS_OFFLINE = 0x00000080;
		private const int PRINTER_CONTROL_PAUSE = 1;
		private const int PRINTER_CONTROL_RESUME = 2;
		private const int PRINTER_CONTROL_PURGE = 3;
		private const int PRINTER_CONTROL_SET_STATUS = 4;

		// Win32 APIのエラー
		private const int ERROR_INSUFFICIENT_BUFFER = 122;

        #endregion

        #region Structure

        /// <summary>
        /// The two string fields are marshaled inline as fixed character arrays, sized by
        /// CCHDEVICENAME and CCHFORMNAME.
        /// </summary>
        public struct DEVMODE
		{
			public const int CCHDEVICENAME = 32;
			public const int CCHFORMNAME = 32;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
			public string dmDeviceName;

			public short dmSpecVersion;
			public short dmDriverVersion;
			public short dmSize;
			public short dmDriverExtra;
			public short dmFields;
			public short dmOrientation;
			public short dmPaperSize;
			public short dmPaperLength;
			public short dmPaperWidth;
			public short dmScale;
			public short dmCopies;
			public short dmDefaultSource;
			public short dmPrintQuality;
			public short dmColor;
			public short dmDuplex;
			public short dmYResolution;
			public short dmTTOption;
			public short dmCollate;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHFORMNAME)]
			public string dmFormName;

			public short dmLogPixels;
			public int dmBitsPerPel;
			public int dmPelsWidth;
			public int dmPelsHeight;
			public int dmDisplayFlags;
			public int dmDisplayFrequency;
			public int dmICMMethod;
			public int dmICMIntent;
			public int dmMediaType;
			public int dmDitherType;
			public int dmReserved1;
			public int dmReserved2;
			public int dmPanningWidth;
			public int dmPanningHeight;
			public int dmPositionX;
			public int dmPositionY;
		}

		public struct PRINTER_DEFAULTS
		{
			public int pDatatype;
			public int pDevMode;
			public int DesiredAccess;
		}

        #endregion

        #region Unmanaged code

        // プリンタのハンドルを取得する
        [DllImport("winspool.drv", EntryPoint = "OpenPrinter", SetLastError = true, CharSet = CharSet.Auto)]
		private static extern bool OpenPrinter(String pPrinterName, out IntPtr hPrinter, IntPtr pDefault);

		// プリンタハンドルを閉じる
		[DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
		private static extern bool ClosePrinter(IntPtr hPrinter);

		/// <summary>
		/// With a zero buffer and cbBuf 0 this fails and writes the required size to pcbNeeded;
		/// given a buffer, it writes pcReturned records of the requested Level followed by their
		/// string data.
		/// </summary>
		[DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern bool EnumPrinters(PrinterEnumFlags Flags, string Name, uint Level, IntPtr pPrinterEnum, uint cbBuf, ref uint pcbNeeded, ref uint pcReturned);

		/// <summary>
		/// Level 2 fills PORT_INFO_2 records and follows the same size-probe-then-fill pattern as
		/// EnumPrinters.
		/// </summary>
		[DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern bool EnumPorts(string pName, int Level, IntPtr pPorts, uint cbBuf, ref uint pcbNeeded, ref uint pcReturned);

        #endregion

        /// <summary>
        /// プリンタ情報 Structure
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct PRINTER_INFO_2
		{
			/// <summary>
			/// Field order and types must match the native level-2 printer record, because records
			/// are read back to back at Marshal.SizeOf strides; only pPrinterName and pPortName are
			/// read here.
			/// </summary>
			public string pServerName;
			public string pPrinterName;
			public string pShareName;
			public string pPortName;
			public string pDriverName;
			public string pComment;
			public string pLocation;
			public IntPtr pDevMode;
			public string pSepFile;
			public string pPrintProcessor;
			public string pDatatype;
			public string pParameters;
			public IntPtr pSecurityDescriptor;
			public uint Attributes;
			public uint Priority;
			public uint DefaultPriority;
			public uint StartTime;
			public uint UntilTime;
			public uint Status;
			public uint cJobs;
			public uint AveragePPM;
		}

		/// <summary>
		/// PRINTER_ENUM_CONNECTIONS and PRINTER_ENUM_FAVORITE share the value 4; only
		/// PRINTER_ENUM_LOCAL is passed in this class.
		/// </summary>
		[Flags]
		private enum PrinterEnumFlags
		{
			PRINTER_ENUM_DEFAULT = 0x00000001,
			PRINTER_ENUM_LOCAL = 0x00000002,
			PRINTER_ENUM_CONNECTIONS = 0x00000004,
			PRINTER_ENUM_FAVORITE = 0x00000004,
			PRINTER_ENUM_NAME = 0x00000008,
			PRINTER_ENUM_REMOTE = 0x00000010,
			PRINTER_ENUM_SHARED = 0x00000020,
			PRINTER_ENUM_NETWORK = 0x00000040,

			PRINTER_ENUM_EXPAND = 0x00004000,
			PRINTER_ENUM_CONTAINER = 0x00008000,

			PRINTER_ENUM_ICONMASK = 0x00ff0000,
			PRINTER_ENUM_ICON1 = 0x00010000,
			PRINTER_ENUM_ICON2 = 0x00020000,
			PRINTER_ENUM_ICON3 = 0x00040000,
			PRINTER_ENUM_ICON4 = 0x00080000,
			PRINTER_ENUM_ICON5 = 0x00100000,
			PRINTER_ENUM_ICON6 = 0x00200000,
			PRINTER_ENUM_ICON7 = 0x00400000,
			PRINTER_ENUM_ICON8 = 0x00800000,
			PRINTER_ENUM_HIDE = 0x01000000
		} ;

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct PORT_INFO_2
		{
			/// <summary>
			/// PtrToStructure copies these pointed-to strings into managed strings, so the records
			/// stay usable after the native buffer is freed.
			/// </summary>
			public string pPortName;

			public string pMonitorName;

			public string pDescription;

			public uint fPortType;

			public uint Reserved;
		}
		

		/// <summary>
		/// Compared by exact, case-sensitive equality with each port's pMonitorName, so it must
		/// match the monitor name as the spooler reports it.
		/// </summary>
		private string TARGET_PORTNAME = "LK-114_ManagerPort Monitor";		// モニタ名

		public SearchMonitor()
		{
		}

		/// <summary>
		/// 指名ポート情報の列挙
		/// </summary>
		/// <param name="sTargetMonitor">指名モニタ名</param>
		/// <param name="pReturne">sPortNamesの個数</param>
		/// <param name="sPortNames">モニタに関連付けられたポート情報</param>
		/// <returns>true:正常 false:異常</returns>
		private bool EnumMyPrintPortInfo(string sTargetMonitor, ref int pReturne, out string[] sPortNames)
		{
			// Sizes the result array from a separate counting enumeration, then re-enumerates all
			// ports and fills the array with the names of ports whose monitor matches.
			try
			{
				if (EnumMyPrintPortInfoCount(sTargetMonitor, ref pReturne))
				{
					// When no port matches, the method returns true with a null array, so callers
					// must check pReturne before indexing.
					if (pReturne > 0)
					{
						uint pcbNeeded = 0;				// 次に成功する呼出しで必要となるバイト数
						uint pcReturned = 0;			// 列挙されたポートの数
                        sPortNames = new string[pReturne];
						int i = 0;
						// Success on a zero-size call leaves no size to allocate, so it is treated
						// as failure.
						if (EnumPorts(null, 2, IntPtr.Zero, 0, ref pcbNeeded, ref pcReturned))
						{
							// 列挙バッファのサイズを求めるため、2回目のコールでバッファサイズを返します
							// エラーコードはERROR_INSUFFICIENT_BUFFERを返します
							return false;
						}
						// The error code is read right after the call because SetLastError keeps
						// it only until the next marshaled call.
						int iReturnValue = Marshal.GetLastWin32Error();

						if (iReturnValue == ERROR_INSUFFICIENT_BUFFER)
						{
							// pcbNeeded covers both the fixed-size records and the strings they
							// point to, so it exceeds pcReturned times the record size.
							IntPtr pBuffer = Marshal.AllocHGlobal((int)pcbNeeded);
							if (EnumPorts(null, 2, pBuffer, pcbNeeded, ref pcbNeeded, ref pcReturned))
							{
								PORT_INFO_2[] pi = new PORT_INFO_2[pcReturned];
								long ip = pBuffer.ToInt64();
								Type type = typeof(PORT_INFO_2);
								int size = Marshal.SizeOf(type);

								// On 64-bit, PORT_INFO_2 is 32 bytes (three pointers and two
								// uints), so three ports are read at offsets 0, 32 and 64.
								for (int j = 0; j < pcReturned; j++)
								{
									pi[j] = (PORT_INFO_2)Marshal.PtrToStructure(new IntPtr(ip), type);
									ip += size;

									// モニタが同一か？
									if (sTargetMonitor == pi[j].pMonitorName)
									{
										// Bounds the writes to the array sized by the earlier
										// count; any extra matches that appear between the two
										// enumerations are ignored.
										if (i + 1 > pReturne)
										{
											break;
										}
										sPortNames[i] = pi[j].pPortName;
										i++;
									}
								}
							}
							// If the second EnumPorts fails, the buffer is still freed and the
							// method returns true with an array of null names.
							Marshal.FreeHGlobal(pBuffer);
							iReturnValue = Marshal.GetLastWin32Error();
						}
					}
					else
					{
						sPortNames = null;
					}
				}
				else
				{
					sPortNames = null;
				}

			}
			catch (Exception ex)
			{
                // After an exception the array still has its expected shape: null when nothing was
                // counted, otherwise an array of null entries with the counted length.
                if (pReturne <= 0)
				{
					sPortNames = null;
				}
				else
				{
					sPortNames = new string[pReturne];
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// 指名モニタ名とpBufferのモニタがあっているポート数の取得
		/// </summary>
		/// <param name="sTargetMonitor">指名モニタ名</param>
		/// <param name="pReturne">個数</param>
		/// <returns>true:正常 false:異常</returns>
		private bool EnumMyPrintPortInfoCount(string sTargetMonitor, ref int pReturne)
		{
			// Counts ports whose monitor name equals sTargetMonitor; pReturne is reset first, so
			// an early exit leaves it at 0.
			uint pcbNeeded = 0;				// 次に成功する呼出しで必要となるバイト数
			uint pcReturned = 0;			// 列挙されたポートの数
			pReturne = 0;

			try
			{
				// 列挙バッファのサイズを求めるため、最初のコールではpPrinterEnum=NULL
				// cbBuf=0、pcbNeeded=0です
                if (EnumPorts(null, 2, IntPtr.Zero, 0, ref pcbNeeded, ref pcReturned))
                {
                    // 列挙バッファのサイズを求めるため、2回目のコールでバッファサイズを返します
                    // エラーコードはERROR_INSUFFICIENT_BUFFERを返します
                    return false;
                }
				int iReturnValue = Marshal.GetLastWin32Error();

				// Any other error code skips enumeration, and the method still returns true with a
				// count of 0.
				if (iReturnValue == ERROR_INSUFFICIENT_BUFFER)
				{
					IntPtr pBuffer = Marshal.AllocHGlobal((int)pcbNeeded);
					if (EnumPorts(null, 2, pBuffer, pcbNeeded, ref pcbNeeded, ref pcReturned))
					{
						PORT_INFO_2[] pi = new PORT_INFO_2[pcReturned];
						long ip = pBuffer.ToInt64();
						Type type = typeof(PORT_INFO_2);
						int size = Marshal.SizeOf(type);

						for (int i = 0; i < pcReturned; i++)
						{
							pi[i] = (PORT_INFO_2)Marshal.PtrToStructure(new IntPtr(ip), type);
							ip += size;

							// モニタが同一か？
							if (sTargetMonitor == pi[i].pMonitorName)
							{
								pReturne++;
							}
						}
					}
					Marshal.FreeHGlobal(pBuffer);
					iReturnValue = Marshal.GetLastWin32Error();
				}
			}
			catch (Exception ex)
			{
				return false;
			}
			return true;
		}

		/// <summary>インストールされているプリンタ数を取得する
		/// 指定されたポートの数を取得
		/// </summary>
		public int GetSelectPortCount()
		{
			// Returns the number of local printers that open successfully and sit on a port of the
			// target monitor; any failure or exception gives 0.
			PRINTER_INFO_2[] pi;
			PrinterEnumFlags Flags = PrinterEnumFlags.PRINTER_ENUM_LOCAL;		// 列挙対象となるタイブ
			uint pcbNeeded = 0;				// 次に成功する呼出しで必要となるバイト数
			uint pcReturned = 0;			// 列挙されたプリンタの数
			int iCount = 0;					// 指定ポートに一致するプリンタ数

			int iPortCount = 0;
			string[] sPortNames;

			try
			{
				// ポートの列挙
				if (!EnumMyPrintPortInfo(TARGET_PORTNAME, ref iPortCount, out sPortNames))
				{
					// Without a port list there is nothing to match, so the result stays 0.
					return iCount;
				}

				// 最初のコールではpPrinterEnum=NULL、cbBuf=0、pcbNeeded=0です
				if (EnumPrinters(Flags, null, 2, IntPtr.Zero, 0, ref pcbNeeded, ref pcReturned))
				{
					return iCount;
				}
				int iReturnValue = Marshal.GetLastWin32Error();

				// 列挙バッファのサイズを求めるため、2回目のコールでバッファサイズを返します
				if (iReturnValue == ERROR_INSUFFICIENT_BUFFER)
				{
					IntPtr pBuffer = Marshal.AllocHGlobal((int)pcbNeeded);
					if (EnumPrinters(Flags, null, 2, pBuffer, pcbNeeded, ref pcbNeeded, ref pcReturned))
					{
						pi = new PRINTER_INFO_2[pcReturned];
						long ip = pBuffer.ToInt64();
						Type type = typeof(PRINTER_INFO_2);
						int size = Marshal.SizeOf(type);

						for (int i = 0; i < pcReturned; i++)
						{
							pi[i] = (PRINTER_INFO_2)Marshal.PtrToStructure(new IntPtr(ip), type);
							ip += size;

							// ポートをオープンしてみる
							if (OpenPrinter(pi[i].pPrinterName, out IntPtr hPrinter, IntPtr.Zero))
							{
								// ポートが合っているか？
								for (int j = 0; j < iPortCount; j++)
								{
									// Uses exact, case-sensitive string equality between the
									// printer's port and the collected port name.
									if (pi[i].pPortName == sPortNames[j])
									{
										iCount++;
									}
								}

								// オープンしたポートをクローズ
								ClosePrinter(hPrinter);
							}
						}
					}
					// Freed only after every record has been converted, because the strings are
					// read out of this buffer.
					Marshal.FreeHGlobal(pBuffer);
					iReturnValue = Marshal.GetLastWin32Error();
				}
			}
			catch (Exception ex)
			{
				return 0;
			}
			return iCount;
		}
	}
}
