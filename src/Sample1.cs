/*
 * Loads the format files named on the command line into one engine, then recognises every page of
 * each image file listed in image.txt. For each page it corrects skew, matches a format with
 * rotation correction, and prints the text of each field. The engine is released in the finally
 * block, so an exception that escapes the loops still frees it.
 */
using System;
using System.IO;
using System.Text;
using IdrFormEngine;

namespace CSSample1 {
	class Sample1 {
		/// <summary>
		/// Kept as a field so the finally block can release it; it stays null if no engine was
		/// obtained.
		/// </summary>
		IEngine en = null;
		static void Main(string[] args) {
			Sample1 s = new Sample1();
			s.Run(args);
		}

		void Run(string[] args) {
			try {
				en = EngineFactory.GetEngine();
				// A null engine stops the run before any format or image is touched.
				if(en == null) {
					Console.WriteLine("SDKは使用中です");
					return ;
				}
				if(args.Length==0) {
					Console.WriteLine("使用方法：XXX.exe 001.fmt [002.fmt ...]");
					Console.WriteLine("機    能：jpgやtifファイルをフォーマット(001.fmt, 002.fmt)に従って");
					Console.WriteLine("          フィールド認識を行い，結果をコンソールに出力する");
					Console.WriteLine("          画像ファイル名はimage.txtに格納しておく必要がある");
					return;
				}
				foreach(string a in args) {
					Console.WriteLine("フォーマット " + a + " のロード中・・・");
					// Formats are added in argument order, and the +1 on FormatNo below prints the
					// match as a count from 1.
					en.FormatList.Add(a);
				}
				IFormat fa;
				IField f;
				using FileStream  fs = new FileStream("image.txt", FileMode.Open, FileAccess.Read);
				using StreamReader sr = new StreamReader(fs, System.Text.Encoding.Default);
				string tifname;
				int pagecnt;
				while((tifname=sr.ReadLine()) != null) {
					// The page counter restarts at 1 for each image file.
					pagecnt = 1;
					// Pages are numbered from 1, and this loop ends when SetBitmap throws:
					// out-of-range after the last page of the file, or an error that skips the file.
					while(true) {
						try {
							en.SetBitmap(tifname, pagecnt);
						}
						catch(IDRException ie) {
							const int IDR_OUT_OF_RANGE = 1541;
							if(ie.No == IDR_OUT_OF_RANGE)
								break;
							Console.WriteLine("例外が発生しました：Error No ={0:X}", ie.No);
							break;
						}
						Console.WriteLine("-----" + tifname + "の" + pagecnt + "ページ-----");
	
						en.AutoSkew();  // 傾き補正(傾いていない画像ファイルに使用すると誤検知します)
						double skew_angle = en.GetSkewAngle();  //反時計回りは正の値
						Console.WriteLine("時計回りに" + skew_angle + "度傾き補正を行いました");

						// フィールドデータ認識します。
						try {
							fa = en.MatchFormatRotate();	// 回転補正処理付
							int rotate_angle = en.GetRotateAngle();
							// The angle comes back in quarter turns, so a value of 3 prints 270
							// degrees.
							Console.WriteLine("時計回りに" + rotate_angle * 90 + "度回転");
							// fa.NumOfFieldsでフィールドの数が取得できます。

							int n = fa.NumOfFields;
							Console.WriteLine((fa.FormatNo+1) + "番目のフォーマットがマッチ");
							int i = 1;
							f = fa.Begin();
							while(f != null) {
								// 結果の取得
                                // フィールドの切り出しに失敗した場合はExtractFieldTextの戻り値が空文字列になります。
								string ss = f.ExtractFieldText();
								Console.WriteLine("field(" + i + "):" + ss);
								f = fa.Next();
								i++;
							}
						}
						catch(IDRWarning le) {
							const int IDR_NOT_FOUND_MATCH_FORMAT = -1;
							if(le.No == IDR_NOT_FOUND_MATCH_FORMAT) {
								Console.WriteLine("マッチするフォーマットが見つかりませんでした。");
							}
						}
						pagecnt++;
					}
				}	// end of while((tifname=sr.ReadLine()) != null) {
				return;
			}
			catch(IDRException e) {
				Console.WriteLine("例外が発生しました：Error No ={0:X}", e.No);
				if(e.InvalidLicense())
					Console.WriteLine("ライセンス認証に必要なドライバがインストールされていないか、USBキーが接続されていない、若しくはライセンスが無効の可能性があります。\n");
				Console.WriteLine(e);
			}
			catch(System.Exception e) {
				Console.WriteLine("System例外が発生しました：");
				Console.WriteLine("必要なDLL等が実行モジュールと同ディレクトリに存在するか確認してください。\n");
				Console.WriteLine(e);
			}
			finally {
				if(en != null)
					EngineFactory.ReleaseEngine(ref en);
			}
		}
	}
}
