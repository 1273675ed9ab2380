/*
 * Counts the printers attached to ports of one port monitor. It returns that count as the exit
 * code, or -1 if an exception escapes, and also prints the count when the only argument is /VIEW.
 */
using System;

namespace ompMonCount
{
	class Program
	{
		/// <summary>
		/// 指定モニタのポートに接続されたプリンタ数を返す。
		/// </summary>
		/// <param name="args">引数</param>
		static int Main(string[] args)
		{
			int icnt = 0;

			try
			{
				// 自ポートのインスタンス生成
				SearchMonitor cP = new SearchMonitor();
				icnt = cP.GetSelectPortCount();
			}
			catch (Exception ex)
			{
				icnt = -1;

			}

			if (args.Length == 1)
			{
				//*******************
				// 表示
				//*******************
				string arg = args[0];
				// Upper-casing makes the switch match case-insensitively, so /view also works.
				arg = arg.ToUpper();
				if (arg == "/VIEW")
				{
					Console.WriteLine("{0}", icnt);
				}
			}

			return icnt;
		}

	}
}
