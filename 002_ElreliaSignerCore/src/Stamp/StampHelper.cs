/*
 * Builds the visible signature stamp. GetStampDrawing gathers the template, an optional watermark
 * image and the text from GetContents, and lets ImageGenerationHelper draw them. GetStampImage
 * then turns that drawing into an iText image for the PDF appearance.
 */
using Elrelia.Signer.Core.Utils;
using System;
using System.Text;
using System.IO;
using iTextSharp.text;
using Elrelia.Signer.Core.Certificates;

namespace Elrelia.Signer.Core.Stamp
{

	public static class StampHelper
	{
		const string signedBy = "Firmado por ";
		public static Image GetStampImage(Configuration signatureData, Certificate certificate)
		{
			return DrawingImage.GetInstance(
				GetStampDrawing(signatureData, certificate),
				BaseColor.White);
		}

		public static System.Drawing.Image GetStampDrawing(Configuration signatureData, Certificate certificate)
		{
			AppearanceTemplate tpl = AppearanceTemplate.GetTemplate(signatureData.Appareance.TemplateID);
			System.Drawing.Image marca = null;
			// The watermark is loaded only when a path is set and the file exists; otherwise null
			// is passed and the drawing is made without one.
			if (!string.IsNullOrEmpty(signatureData.Appareance.WatermarkFrom) && File.Exists(signatureData.Appareance.WatermarkFrom))
			{
				marca = System.Drawing.Image.FromFile(signatureData.Appareance.WatermarkFrom);
			}
			return Utils.ImageGenerationHelper.DrawSignature(marca, GetContents(signatureData, certificate), tpl, signatureData.Appareance);
		}


		/// <summary>
		/// The form field the signature goes into, as the configuration names it (none when empty).
		/// </summary>
		public static object GetAcroFields(Configuration signatureData)
		{
			return signatureData.AcroField;
		}

		public static string GetTitle(Configuration signatureData, Certificate cert)
		{
			// Title types 1 to 4 choose the issuer, subject, alternative subject or full name
			// after "Firmado por "; any other value gives null.
			switch (signatureData.Appareance.StampTitleType)
			{
				case 1:
					return signedBy + CertificateInfoHelper.ExtractCertificateIssuerName(cert);
				case 2:
					return signedBy + CertificateInfoHelper.ExtractCertificateSubjectName(cert);
				case 3:
					// Type 3 falls back to the subject name when the alternative subject name is
					// empty or null.
					if (!string.IsNullOrEmpty(CertificateInfoHelper.ExtractCertificateAlternativeSubjectName(cert)))
						return signedBy + CertificateInfoHelper.ExtractCertificateAlternativeSubjectName(cert);
					return signedBy + CertificateInfoHelper.ExtractCertificateSubjectName(cert);
				case 4:
					return signedBy + CertificateInfoHelper.ExtractCertificateFullName(cert);
				default:
					return null;
			}
		}

		public static string GetContents(Configuration signatureData, Certificate cert)
		{
			StringBuilder mensaje = new StringBuilder();
			// This makes the same choice as GetTitle, but an unknown title type adds no line
			// instead of returning null.
			switch (signatureData.Appareance.StampTitleType)
			{
				case 1:
					mensaje.AppendLine(signedBy + CertificateInfoHelper.ExtractCertificateIssuerName(cert));
					break;
				case 2:
					mensaje.AppendLine(signedBy + CertificateInfoHelper.ExtractCertificateSubjectName(cert));
					break;
				case 3:
					if (!string.IsNullOrEmpty(CertificateInfoHelper.ExtractCertificateAlternativeSubjectName(cert)))
						mensaje.AppendLine(signedBy + CertificateInfoHelper.ExtractCertificateAlternativeSubjectName(cert));
					else
						mensaje.AppendLine(signedBy + CertificateInfoHelper.ExtractCertificateSubjectName(cert));
					break;
				case 4:
					mensaje.AppendLine(signedBy + CertificateInfoHelper.ExtractCertificateFullName(cert));

					break;
			}

			int emtpyLines = 0;
			// The time is local, written as year.month.day with a 24-hour clock, followed by the
			// literal GMT and the UTC offset from zzz, such as -05:00.
			if (signatureData.Appareance.IncludeDate)
				mensaje.AppendLine("Fecha Hora: " + DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss \"GMT\"zzz"));
			else
				emtpyLines++;

			if (!string.IsNullOrEmpty(signatureData.Appareance.OptionalField1))
				mensaje.AppendLine(signatureData.Appareance.OptionalField1);
			else
				emtpyLines++;

			if (!string.IsNullOrEmpty(signatureData.Appareance.OptionalField2))
				mensaje.AppendLine(signatureData.Appareance.OptionalField2);
			else
				emtpyLines++;

			if (!string.IsNullOrEmpty(signatureData.Appareance.OptionalField3))
				mensaje.AppendLine(signatureData.Appareance.OptionalField3);
			else
				emtpyLines++;


			// Missing lines are padded so the text keeps some height. One empty field adds a
			// trailing line holding a space, and two or more also add a leading one. For example,
			// with the date off and only OptionalField1 set, emtpyLines is 3, so the text starts
			// and ends with a line holding a single space.
			if (emtpyLines > 0)
			{
				mensaje.AppendLine(" ");
			}
			if (emtpyLines > 1)
			{
				mensaje.Insert(0, Environment.NewLine);
				mensaje.Insert(0, " ");
			}

			return mensaje.ToString();
		}
	}
}
