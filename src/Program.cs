/*
 * Updates an XML data file in place by recording counts from a checker report. It takes exactly
 * two arguments, the data file path and the report path. It rejects URL-style paths, files in one
 * fixed directory, and report names that do not contain the data file's name. It loads the data
 * file, removes any existing Checks elements under its Target element, and reads warning and error
 * counts per type from the report. It then prepends a new Checks element holding those counts, a
 * timestamp and a derived build number, and saves the file. The StateValue returned from Main
 * becomes the process exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;


namespace CheckResultOnDdtFile
{
    class Program
    {
        /// <summary>
        /// Namespace URI that every Target, Checks and Ctrl element in the data file is matched or
        /// created with.
        /// </summary>
        private static String DDT_NameSpace = "http://www-diag.renault.com/2002/ECU";
       
        /// <summary>
        /// Index constants into the argument array; Number is the exact count Main requires.
        /// </summary>
        private struct Arguments
        {
            internal const Int32 DDT_File = 0;
            internal const Int32 REP_File = 1;
            internal const Int32 Number = 2;
        }

        /// <summary>
        /// Exit codes returned by Main; zero is success and each failure is a distinct negative
        /// value.
        /// </summary>
        private enum StateValue
        {
            OK                          = 0,
            ArgumentError               = -1,
            InvalidDdtFile              = -2,
            UnchangeableDdtFile         = -3,
            InvalidReportFile           = -4,
            NotMachtingReportDdt        = -5,
            AbnormalProgramTermination  = -6
        }

        static Int32 Main(String[] args)
        {
            XmlDocument      xmlDdtDocument    = null;
            XDocument        xDocCheckerReport = null;
            StateValue       returnValue       = StateValue.OK;

            // Any count other than two ends the run with ArgumentError before any file is touched.
            if (args.Count() != Arguments.Number)
            {
                returnValue = StateValue.ArgumentError;
            }
            else
            {
                // Paths given as URIs are never opened or written; both URI prefixes produce the
                // same code.
                if (args[Arguments.DDT_File].StartsWith("http"))
                {
                    returnValue = StateValue.UnchangeableDdtFile;
                }
                else if (args[Arguments.DDT_File].StartsWith("file:")) 
                {
                    returnValue = StateValue.UnchangeableDdtFile;
                }
                else 
                {
                    // FileInfo does not check that the file exists; a missing file only shows up
                    // as an exception from the Load calls below.
                    FileInfo refDDTFile    = new FileInfo(args[Arguments.DDT_File]);
                    FileInfo refReportFile = new FileInfo(args[Arguments.REP_File]);

                    // Files in this fixed directory, in any letter case, are never modified.
                    if (String.Equals(refDDTFile.DirectoryName, @"C:\DDT2000data\ecus", StringComparison.OrdinalIgnoreCase))
                    {
                        returnValue = StateValue.UnchangeableDdtFile;
                    }
                    // the name of the report file contains the name of the DDT file
                    else if (!refReportFile.Name.Contains(refDDTFile.Name))
                    {
                        returnValue = StateValue.NotMachtingReportDdt;
                    }
                    else
                    {
                        // Declared outside the try because the later removal, prepend and save
                        // steps reuse it with the "ddt" prefix.
                        XmlNamespaceManager nsMgr = null;

                        try
                        {
                            xmlDdtDocument = new XmlDocument();
                            xmlDdtDocument.Load(refDDTFile.FullName);
                            // Create a XMLNamespaceManager for resolving namespaces.
                            nsMgr = new XmlNamespaceManager(xmlDdtDocument.NameTable);
                            nsMgr.AddNamespace("ddt", DDT_NameSpace);

                            // The root element must be named xml and have no namespace; only its
                            // Target child is namespace-qualified.
                            if (xmlDdtDocument.SelectSingleNode("/xml") == null)
                            {
                                returnValue = StateValue.InvalidDdtFile; 
                            }
                            else
                            {
                                if (xmlDdtDocument.SelectSingleNode("/xml/ddt:Target", nsMgr) == null)
                                {
                                    returnValue = StateValue.InvalidDdtFile;
                                }
                                else
                                {
                                    // The query is run again on each pass, so the loop keeps
                                    // removing until no Checks element is left. This way the new
                                    // Checks element written later replaces all earlier ones
                                    // instead of piling up.
                                    while (xmlDdtDocument.SelectSingleNode("/xml/ddt:Target/ddt:Checks", nsMgr) != null)
                                    {
                                        xmlDdtDocument.SelectSingleNode("/xml/ddt:Target", nsMgr).RemoveChild(
                                            xmlDdtDocument.SelectSingleNode("/xml/ddt:Target/ddt:Checks", nsMgr)
                                        );
                                    }
                                }		
                            }
                        }
                        catch(FileNotFoundException)
                        {
                            returnValue = StateValue.InvalidDdtFile;
                        }
                        catch(XmlException)
                        {
                            returnValue = StateValue.InvalidDdtFile;
                        }
                        catch(Exception)
                        {
                            returnValue = StateValue.AbnormalProgramTermination;
                        }
                     
                        // The report is read only if the data file passed every check, so the
                        // first failure found sets the exit code.
                        if (returnValue == StateValue.OK)
                        {
                            try
                            {
                                xDocCheckerReport = XDocument.Load(refReportFile.FullName);
                            
                                // On an XDocument, Element returns the root only when its name is
                                // exactly check with no namespace.
                                if (xDocCheckerReport.Element("check") == null) 
                                {
                                    returnValue = StateValue.InvalidReportFile;
                                } 
                            }
                            catch(FileNotFoundException)
                            {
                                returnValue = StateValue.InvalidReportFile;
                            }
                            catch(XmlException)
                            {
                                returnValue = StateValue.InvalidReportFile;
                            }
                            catch (Exception)
                            {
                                returnValue = StateValue.AbnormalProgramTermination;
                            }
                         }

                        // Nothing is written unless both files loaded and validated, so every
                        // failure above leaves the data file unchanged on disk.
                        if (returnValue == StateValue.OK)
                        {
                            // Taking the time once keeps the date and time parts consistent with
                            // each other for the attribute and the build sum.
                            DateTime now = DateTime.Now;
                            // Stays "N/A" when CheckerVersion is missing or empty; versionName
                            // then stays empty and the build number is dropped.
                            String version = "N/A";
                            String versionName = String.Empty;
                            String dateName = now.ToString("yyyyMMdd");
                            String timeName = now.ToString("HHmmss");
                            Int32 workBuild;
                            Int32 parsedInt;

                            if ((xDocCheckerReport.Element("check").Element("CheckerVersion") != null) &&
                                (String.Empty != xDocCheckerReport.Element("check").Element("CheckerVersion").Value))
                            {
                                version = xDocCheckerReport.Element("check").Element("CheckerVersion").Value;

                                // Keeps only the ASCII digits of the version, so "V1.2b3" gives
                                // "123".
                                foreach (Char checkValue in version)
                                {
                                    if ((checkValue >= '0') && (checkValue <= '9'))
                                    {
                                        versionName += checkValue.ToString();
                                    }
                                }
                            }

                            // Any failed parse sets workBuild to -1, and every later step that
                            // changes or writes the build number requires a value above zero. An
                            // empty versionName, or a digit string too long for Int32, therefore
                            // means no Build attribute.
                            if (!Int32.TryParse(versionName, out parsedInt))
                            {
                                // Convert failed
                                workBuild = -1;
                            }
                            else
                            {
                                // The build number is the version digits read as a number, plus
                                // the date as an eight-digit number, plus the time as a six-digit
                                // number.
                                workBuild = parsedInt;    
                                
                                if (!Int32.TryParse(dateName, out parsedInt))
                                {
                                    // Convert failed
                                    workBuild = -1;
                                }
                                else
                                {
                                    workBuild += parsedInt;
                                 
                                    if (!Int32.TryParse(timeName, out parsedInt))
                                    {
                                        // Convert failed
                                        workBuild = -1;
                                    }
                                    else
                                    {
                                        workBuild += parsedInt;
                                    }
                                }
                            }

                            XmlElement xmlChecksElement = xmlDdtDocument.CreateElement("Checks", DDT_NameSpace);
                            Int32 nrWarning;
                            Int32 nrError;
                            // A warning or error element without a type attribute is counted
                            // under no type.
                            var warnings = xDocCheckerReport.Descendants("warning").Where(x => x.Attribute("type")?.Value == "DDT2000");
                            var errors = xDocCheckerReport.Descendants("error").Where(x => x.Attribute("type")?.Value == "DDT2000");
                            // Count re-enumerates the report, so each count reflects the query as
                            // defined on the line above.
                            nrWarning = warnings.Count();
                            nrError = errors.Count();
                            // This guard, repeated for every type, keeps a failed build at -1
                            // instead of turning it into a misleading positive sum.
                            if (workBuild > 0)
                            {
                                workBuild = workBuild + (2 * nrWarning) + (3 * nrError);
                            }
                            // Ctrl elements are appended in a fixed order, and one is written for
                            // each of the four types even when both counts are zero.
                            XmlElement xmlCtrlElement = xmlDdtDocument.CreateElement("Ctrl", DDT_NameSpace);
                            xmlCtrlElement.SetAttribute("Type", "DDT2000");
                            xmlCtrlElement.SetAttribute("Warning", nrWarning.ToString());
                            xmlCtrlElement.SetAttribute("Error", nrError.ToString());
                            xmlChecksElement.AppendChild(xmlCtrlElement);

                            // The same pattern is repeated with the weights 4 and 5.
                            warnings = xDocCheckerReport.Descendants("warning").Where(x => x.Attribute("type")?.Value == "CPDD");
                            errors = xDocCheckerReport.Descendants("error").Where(x => x.Attribute("type")?.Value == "CPDD");
                            nrWarning = warnings.Count();
                            nrError = errors.Count();
                            if (workBuild > 0)
                            {
                                workBuild = workBuild + (4 * nrWarning) + (5 * nrError);
                            }
                            xmlCtrlElement = xmlDdtDocument.CreateElement("Ctrl", DDT_NameSpace);
                            xmlCtrlElement.SetAttribute("Type", "CPDD");
                            xmlCtrlElement.SetAttribute("Warning", nrWarning.ToString());
                            xmlCtrlElement.SetAttribute("Error", nrError.ToString());
                            xmlChecksElement.AppendChild(xmlCtrlElement);

                            // The report type matched here differs from the Type written on the
                            // Ctrl element below; the written value carries a suffix.
                            warnings = xDocCheckerReport.Descendants("warning").Where(x => x.Attribute("type")?.Value == "DAIMLER");
                            errors = xDocCheckerReport.Descendants("error").Where(x => x.Attribute("type")?.Value == "DAIMLER");
                            nrWarning = warnings.Count();
                            nrError = errors.Count();
                            if (workBuild > 0)
                            {
                                workBuild = workBuild + (6 * nrWarning) + (7 * nrError);
                            }
                            xmlCtrlElement = xmlDdtDocument.CreateElement("Ctrl", DDT_NameSpace);
                            xmlCtrlElement.SetAttribute("Type", "DAIMLER-ODX");
                            xmlCtrlElement.SetAttribute("Warning", nrWarning.ToString());
                            xmlCtrlElement.SetAttribute("Error", nrError.ToString());
                            xmlChecksElement.AppendChild(xmlCtrlElement);

                            // The fourth and last type uses the weights 8 and 9, and its written
                            // Type also carries the suffix.
                            warnings = xDocCheckerReport.Descendants("warning").Where(x => x.Attribute("type")?.Value == "ALLIANCE");
                            errors = xDocCheckerReport.Descendants("error").Where(x => x.Attribute("type")?.Value == "ALLIANCE");
                            nrWarning = warnings.Count();
                            nrError = errors.Count();
                            if (workBuild > 0)
                            {
                                workBuild = workBuild + (8 * nrWarning) + (9 * nrError);
                            }
                            xmlCtrlElement = xmlDdtDocument.CreateElement("Ctrl", DDT_NameSpace);
                            xmlCtrlElement.SetAttribute("Type", "ALLIANCE-ODX");
                            xmlCtrlElement.SetAttribute("Warning", nrWarning.ToString());
                            xmlCtrlElement.SetAttribute("Error", nrError.ToString());
                            xmlChecksElement.AppendChild(xmlCtrlElement);

                            xmlChecksElement.SetAttribute("Version", version);
                            // The timestamp uses the form yyyyMMddTHHmmss in local time, with no
                            // zone offset.
                            xmlChecksElement.SetAttribute("Date", dateName + "T" + timeName);
                            if (workBuild > 0)
                            {
                                xmlChecksElement.SetAttribute("Build", workBuild.ToString());
                            }

                            // Prepending places the new Checks element as the first child of
                            // Target, where the removal loop above cleared the old ones.
                            xmlDdtDocument.SelectSingleNode("/xml/ddt:Target", nsMgr).PrependChild(
                                xmlChecksElement
                            );

                            // The data file is overwritten at its original path; there is no
                            // separate output file.
                            xmlDdtDocument.Save(refDDTFile.FullName);
                        }
                    }
                }
            }
            
            // Every path through Main reaches this line, and the enum value is returned as the
            // process exit code.
            return (Int32)returnValue;
        }
    }
}
