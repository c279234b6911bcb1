/*
 * Collects a subject, a note, three recipient lists and attachment URIs. Send writes them as XML
 * to a temporary file, starts a helper program with that file and returns the helper's exit code.
 * The setters only add to this state; Clear resets it so the same instance can build another mail.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;

namespace Common.Mailer
{
    public class Mailer
    {
        /// <summary>
        /// The lists start empty from their initializers; the strings start as "".
        /// </summary>
        public Mailer()
        {
            m_sSubject = "";
            m_sNote = "";

            m_aTORecipients.Clear();
            m_aCCRecipients.Clear();
            m_aBCCRecipients.Clear();
            m_aAttachments.Clear();
        }

        public void Clear()
        {
            m_sSubject = "";
            m_sNote = "";

            m_aTORecipients.Clear();
            m_aCCRecipients.Clear();
            m_aBCCRecipients.Clear();
            m_aAttachments.Clear();
        }        

        public void SetSubject(string sSubject)
        {
            m_sSubject = sSubject;
        }

        public void SetNote(string sNote)
        {
            m_sNote = sNote;
        }

        public void AddAttachmentFile(Uri uri)
        {
            m_aAttachments.Add(uri);
        }
        public void AddTORecipient(string sRecipient)
        {
            m_aTORecipients.Add(sRecipient);
        }
        public void AddCCRecipient(string sRecipient)
        {
            m_aCCRecipients.Add(sRecipient);
        }
        public void AddBCCRecipient(string sRecipient)
        {
            m_aBCCRecipients.Add(sRecipient);
        }

        string m_sSubject;
        string m_sNote;


        List<string> m_aTORecipients = new List<string>();
        List<string> m_aCCRecipients = new List<string>();
        List<string> m_aBCCRecipients = new List<string>();

        List<Uri> m_aAttachments = new List<Uri>();

        /// <summary>
        /// The XML has a root "mailerfile" element with Version 1, containing subject, note, the
        /// TO, CC and BCC groups, and attachments. Every value is written as CDATA. An empty list
        /// still produces its empty group element.
        /// </summary>
        public int Send()
        {
            StringWriter sw = new StringWriter();

            // generate mail information
            XmlTextWriter xw = new XmlTextWriter(sw);
            xw.WriteStartElement("mailerfile");

            xw.WriteAttributeString("Version", "1");
            // subject
            xw.WriteStartElement("subject");
            xw.WriteCData(m_sSubject);
            xw.WriteEndElement();

            // note
            xw.WriteStartElement("note");
            xw.WriteCData(m_sNote);
            xw.WriteEndElement();

            xw.WriteStartElement("torecipients");
            foreach (string s in m_aTORecipients)
            {
                xw.WriteStartElement("recipient");
                xw.WriteCData(s);
                xw.WriteEndElement();
            }
            xw.WriteEndElement();

            xw.WriteStartElement("ccrecipients");
            foreach (string s in m_aCCRecipients)
            {
                xw.WriteStartElement("recipient");
                xw.WriteCData(s);
                xw.WriteEndElement();
            }
            xw.WriteEndElement();


            xw.WriteStartElement("bccrecipients");
            foreach (string s in m_aBCCRecipients)
            {
                xw.WriteStartElement("recipient");
                xw.WriteCData(s);
                xw.WriteEndElement();
            }
            xw.WriteEndElement();

            xw.WriteStartElement("attachments");
            foreach (Uri u in m_aAttachments)
            {
                xw.WriteStartElement("attachment");
                xw.WriteCData(u.ToString());
                xw.WriteEndElement();
            }
            xw.WriteEndElement();

            xw.WriteEndElement();

            xw.Close();

            // send mail info to helper module
            string sSendString = sw.ToString();

            // GetTempFileName creates an empty, uniquely named file. Write errors are swallowed,
            // so the helper still starts with this path even if the file stayed empty.
            string sTempFile = Path.GetTempFileName();

            try
            {
                using (FileStream fs = new FileStream(sTempFile, FileMode.Create, FileAccess.Write))
                {
                    using (StreamWriter sw2 = new StreamWriter(fs, Encoding.UTF8))
                    {
                        sw2.Write(sSendString);
                    }
                }
            }
            catch (Exception)
            {
            }

            Process p = new Process();
            // The relative path is resolved against the current working directory. The argument is
            // quoted so paths containing spaces stay one argument.
            p.StartInfo.FileName = ".\\zalnorio.exe";
            p.StartInfo.Arguments = "\"" + sTempFile + "\"";
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
            p.Start();

            // waiting for them helps when the app sends out multiple mails - 
            // otherwise, the last one will be too new to be accepted by the module monitor (1minute)
            p.WaitForExit();

            // ExitCode can be read here because WaitForExit has returned.
            return p.ExitCode;
        }
    }
}
