/*
 * Turns one or more saved report layouts into signed PDF files. Run splits ReportKeys on '|' and,
 * for each layout file that exists, builds an XtraReport over the shared DataSet, applies controls
 * and optional subreports, and may print a copy. It then exports the report to a temporary PDF and
 * signs it with a certificate from the current user's store whose subject equals CertSubject.
 * ReportState carries the DataSet and job to PreviewHandler, and SubreportPrinter2 reads it back
 * to feed each subreport's data at print time. Any exception ends the whole run and is shown in a
 * message box.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Configuration;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using DevExpress.XtraReports.UI;
using DevExpress.XtraPrinting;
using Org.BouncyCastle.X509;
using DalnoLio;
using LorlaNor;
using GarviDor;
using App.Instances;

namespace SysReport
{
	public partial class ClsReport : MarshalByRefObject
	{
		internal sealed partial class ReportJob
		{
			internal void Run()
			{
				try
				{
					// One state object is shared by every layout in ReportKeys, so all reports and
					// subreports bind to the same DataSet.
					ClsReport.ReportState state = new ClsReport.ReportState();
					state.Job = this;
					ComInfo comInfo = new ComInfo(this.Caption);
					Res.InitializeStrings();
					state.Data = this.ReportData;
					this.Owner.BindReportData(state.Data);
					string[] reportFiles = this.ReportKeys.Split(new char[]
					{
						'|'
					});
					for (int i = 0; i < reportFiles.Length; i++)
					{
						// Paths that don't exist are skipped without any message.
						if (File.Exists(reportFiles[i]))
						{
							ClsReport.PreviewHandler handler = new ClsReport.PreviewHandler();
							handler.State = state;
							Thread.CurrentThread.CurrentCulture = StartupBase.SysObj.SysCultureInfo;
							// For "1" or "2" the culture becomes en-US, but numbers and short
							// dates still follow the system culture.
							if (this.PageNumberText.Trim().Equals("1") || this.PageNumberText.Trim().ToUpper().Equals("2"))
							{
								CultureInfo cultureInfo = new CultureInfo("en-US");
								cultureInfo.NumberFormat = StartupBase.SysObj.SysCultureInfo.NumberFormat;
								cultureInfo.DateTimeFormat.ShortDatePattern = StartupBase.SysObj.SysCultureInfo.DateTimeFormat.ShortDatePattern;
								Thread.CurrentThread.CurrentCulture = cultureInfo;
							}
							handler.Report = new XtraReport();
							handler.Report.DataSource = handler.State.Data;
							ClsReport.MergeSharedFilters(handler.Report);
							handler.PrintTool = new ReportPrintTool(handler.Report);
							// Closing the preview runs OnPreviewClosed, which disposes this
							// handler's form, tool and report.
							handler.PrintTool.PreviewForm.FormClosed += new FormClosedEventHandler(handler.OnPreviewClosed);
							handler.PrintTool.PreviewForm.KeyPreview = true;
							// The layout is loaded after DataSource and the shared filters are set
							// on the report.
							handler.Report.LoadLayout(reportFiles[i]);
							string[] layoutEntries = this.BandLayout.Split(new char[]
							{
								'|'
							});
							Tools.SetReportControl(handler.Report, this.DateText, this.BandLayout, this.ReportKeys, this.PageTable, true, this.PageNumberText, comInfo);
							handler.PrintTool.PreviewForm.Shown += new EventHandler(this.Owner.PreviewForm_Shown);
							Band band = null;
							// Subreports are added only when a band whose type name equals
							// BandName is found; otherwise this block does nothing.
							if (!ClsMain.IsNull(this.BandName))
							{
								foreach (Band band2 in handler.Report.Bands)
								{
									if (band2.GetType().Name.Equals(this.BandName))
									{
										band = band2;
										break;
									}
								}
								if (band != null)
								{
									string directory = Path.GetDirectoryName(reportFiles[i]);
									float offset = 0f;
									float height = 40f;
									// Each BandLayout entry reads "name" or "name:offset" and
									// gives one 40-unit-high subreport stacked down the band.
									for (int k = 0; k < layoutEntries.Length; k++)
									{
										ClsReport.SubreportPrinter2 subreportPrinter = new ClsReport.SubreportPrinter2();
										subreportPrinter.Owner = handler;
										string[] entry = layoutEntries[k].Split(new char[]
										{
											':'
										});
										subreportPrinter.Subreport = new XRSubreport();
										subreportPrinter.Subreport.Name = "Name" + k.ToString();
										// The layout file path is built from the main layout's
										// folder and the entry name, and entries with no such file
										// are skipped.
										string sourceUrl = directory + ResourceStringReader.ReadCompressedString(4126) + entry[0] + ResourceStringReader.ReadCompressedString(3639);
										if (File.Exists(sourceUrl))
										{
											subreportPrinter.Subreport.ReportSourceUrl = sourceUrl;
											subreportPrinter.Subreport.BeforePrint += new PrintEventHandler(subreportPrinter.OnPrint);
											subreportPrinter.Subreport.HeightF = height;
											if (entry.Length > 1)
											{
												// Offsets add up across entries; for "A", "B:10",
												// "C:5", C sits at 40*2 + 15 = 95.
												offset += ClsMain.NTWithTryCatchReturn(entry[1]);
											}
											subreportPrinter.Subreport.LocationF = new PointF(0f, height * (float)k + offset);
											band.Controls.Add(subreportPrinter.Subreport);
										}
									}
								}
							}
							handler.Report.RequestParameters = false;
							// In this mode a separate report, built from a saved copy of the
							// layout, is printed, leaving the handler's report for the PDF export
							// below.
							if (this.OutputMode.Equals(ResourceStringReader.ReadCompressedString(807)))
							{
								string layoutPath = ResourceStringReader.ReadCompressedString(4638);
								handler.Report.SaveLayout(layoutPath);
								XtraReport xtraReport = new XtraReport();
								xtraReport.DataSource = handler.State.Data;
								ClsReport.MergeSharedFilters(xtraReport);
								xtraReport.LoadLayout(layoutPath);
								xtraReport.RequestParameters = false;
								xtraReport.CreateDocument();
								xtraReport.Print();
								File.Delete(layoutPath);
								// The flag set after printing is in the shared DataSet, so the PDF
								// created next sees the value 2.
								handler.State.Data.Tables[ResourceStringReader.ReadCompressedString(8)].Rows[0][ResourceStringReader.ReadCompressedString(56)] = 2;
								handler.Report.RequestParameters = false;
							}
							// The temporary PDF keeps the same name for every layout and is
							// deleted only after a successful signing.
							string pdfFileName = Path.GetTempPath() + ResourceStringReader.ReadCompressedString(5929);
							handler.Report.CreateDocument();
							handler.Report.PrintingSystem.ExportToPdf(pdfFileName);
							X509Store x509Store = new X509Store(StoreLocation.CurrentUser);
							x509Store.Open(OpenFlags.ReadOnly);
							X509Certificate2 x509Certificate = null;
							X509Certificate2Enumerator enumerator2 = x509Store.Certificates.GetEnumerator();
							while (enumerator2.MoveNext())
							{
								X509Certificate2 x509Certificate2 = enumerator2.Current;
								// No break here, so if several certificates match, the last one
								// found is used; with none, no signed file is written.
								if (x509Certificate2.Subject.Equals(this.CertSubject))
								{
									x509Certificate = x509Certificate2;
								}
							}
							if (x509Certificate != null)
							{
								X509CertificateParser x509CertificateParser = new X509CertificateParser();
								// The chain holds only the signing certificate itself, converted
								// to its BouncyCastle form.
								Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[]
								{
									x509CertificateParser.ReadCertificate(x509Certificate.RawData)
								};
								// Signs with the certificate's key using SHA-256.
								iTextSharp.text.pdf.security.IExternalSignature externalSignature = new iTextSharp.text.pdf.security.X509Certificate2Signature(x509Certificate, "SHA-256");
								string fileName = this.FooterNote;
								iTextSharp.text.pdf.PdfReader reader = new iTextSharp.text.pdf.PdfReader(pdfFileName);
								// The signed output goes to the path held in FooterNote, replacing
								// any existing file.
								FileStream os = new FileStream(fileName, FileMode.Create);
								iTextSharp.text.pdf.PdfStamper pdfStamper = iTextSharp.text.pdf.PdfStamper.CreateSignature(reader, os, '\0');
								iTextSharp.text.pdf.PdfSignatureAppearance signatureAppearance = pdfStamper.SignatureAppearance;
								int boxShift = 140;
								string cryptoText = ConfigurationManager.AppSettings["CryptoText"].ToUpper();
								// The setting decides where the visible signature box goes; with
								// any other value no visible box is set.
								if (string.Equals(cryptoText, ResourceStringReader.ReadCompressedString(807)))
								{
									signatureAppearance.SetVisibleSignature(new iTextSharp.text.Rectangle(20f, 10f, 170f, 60f), 1, "簽章欄位");
								}
								else if (string.Equals(cryptoText, ResourceStringReader.ReadCompressedString(810)))
								{
									// Shifted right by 140 onto the last page, so the box spans
									// 160 to 310 across.
									signatureAppearance.SetVisibleSignature(new iTextSharp.text.Rectangle((float)(20 + boxShift), 5f, (float)(170 + boxShift), 50f), reader.NumberOfPages, "簽章欄位");
								}
								signatureAppearance.SignatureRenderingMode = iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.DESCRIPTION;
								string fontPath = AppDomain.CurrentDomain.BaseDirectory + ResourceStringReader.ReadCompressedString(5982);
								if (File.Exists(fontPath))
								{
									// The font file is embedded with Identity-H encoding, so the
									// signature text can use characters outside basic Latin.
									iTextSharp.text.pdf.BaseFont font = iTextSharp.text.pdf.BaseFont.CreateFont(fontPath, "Identity-H", true);
									signatureAppearance.Layer2Font = new iTextSharp.text.Font(font);
								}
								// Writes a detached CMS signature with no CRL, OCSP or timestamp
								// and the default size estimate.
								iTextSharp.text.pdf.security.MakeSignature.SignDetached(signatureAppearance, externalSignature, chain, null, null, null, 0, iTextSharp.text.pdf.security.CryptoStandard.CMS);
								File.Delete(pdfFileName);
							}
						}
					}
				}
				catch (Exception ex)
				{
					// The full exception text, stack included, is shown and no further layouts are
					// processed.
					System.Windows.MessageBox.Show(ex.ToString());
				}
			}
		}
		/// <summary>
		/// Lets handlers and subreport printers reach the job and the DataSet they bind to.
		/// </summary>
		internal sealed class ReportState
		{
			public DataSet Data;
			public ClsReport.ReportJob Job;
		}
		/// <summary>
		/// Holds the report and tool behind one preview so they can be released when the form
		/// closes.
		/// </summary>
		internal sealed class PreviewHandler
		{
			public ReportPrintTool PrintTool;
			public XtraReport Report;
			public ClsReport.ReportState State;
			/// <summary>
			/// Assumes the sender is the preview form; State.Job must still be set to detach the
			/// key handler.
			/// </summary>
			internal void OnPreviewClosed(object sender, FormClosedEventArgs e)
			{
				Form form = sender as Form;
				form.KeyDown -= new KeyEventHandler(this.State.Job.Owner.PreviewForm_KeyDown);
				form.Dispose();
				this.PrintTool.Dispose();
				this.PrintTool = null;
				this.Report.Dispose();
				this.Report = null;
				// Collects, waits for finalizers, then collects again so objects finalized in the
				// first pass are also freed.
				GC.Collect();
				GC.WaitForPendingFinalizers();
				GC.Collect();
			}
		}
		/// <summary>
		/// Binds one subreport to the job's DataSet through its owning handler.
		/// </summary>
		internal sealed class SubreportPrinter2
		{
			public XRSubreport Subreport;
			public ClsReport.PreviewHandler Owner;
			internal void OnPrint(object sender, PrintEventArgs e)
			{
				// ReportSource exists only at print time, after ReportSourceUrl has been loaded,
				// so the DataSource is set here rather than when the subreport is built.
				this.Subreport.ReportSource.DataSource = this.Owner.State.Data;
			}
		}
	}
}
