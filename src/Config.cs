/*
 * Loads RemotePCAccessConfig.xml from the executable's folder into public fields whose defaults
 * the constructor sets. LoadConfigurationXml clears the four lists and reads each child of the
 * root element into a field. While reading, it counts how often each element appears in one tally
 * array and counts default or wildcard values in another. It then checks the tallies, the three
 * names, the Enabled flag and whether every setting was left unrestricted. It returns 0 or an
 * MxError code, and sets bValid once every check except the timer range passes.
 */
using System;
using System.Xml;
using System.Collections.ObjectModel;

namespace Obrotro.RemotePC.Service {
  public class Config {
    public string pathname;
    public bool bValid;                       // configuration successfully loaded & validated

    /// <summary>
    /// Seconds value read from the XML. A value below 1 is turned into 0 while parsing and then
    /// reset to 10 with TimerOutOfRange.
    /// </summary>
    public int TimerSeconds;
    public bool bEnabled;

    public string CatName;
    public string GrpName;
    public string GrpPubName;
    public bool bPublishMachineNames;
    public bool bInvalidMachineOU;
    public bool bInvalidUserSG;

    /// <summary>
    /// Filled from repeatable elements. Duplicates and empty values are skipped, and all four lists
    /// are cleared at the start of each load.
    /// </summary>
    public Collection<string> MachinesIncluded;
    public Collection<string> MachinesExcluded;
    public Collection<string> MachineOU;
    public Collection<string> UserSG;

    public Config() {
      // The config file is looked up in this directory, next to the running executable.
      this.pathname = System.IO.Path.GetDirectoryName(
        System.IO.Path.GetFullPath(System.Windows.Forms.Application.ExecutablePath));
      this.bValid = false;

      this.TimerSeconds = 10;
      this.bEnabled = false;
      this.bInvalidMachineOU = false;
      this.bInvalidUserSG = false;

      // An XML value equal to the current value, which on a first load is one of these defaults,
      // counts as unrestricted in chrPubElems.
      this.CatName = "RemotePCs";               // default values
      this.GrpName = "RemotePCs";
      this.GrpPubName = "Remote PC Access";
      this.bPublishMachineNames = true;

      this.MachinesIncluded = new Collection<string>();
      this.MachinesExcluded = new Collection<string>();
      this.MachineOU = new Collection<string>();
      this.UserSG = new Collection<string>();
    }

    /// <summary>
    /// Returns 0 on success or an MxError code. Only the InvalidXml and InvalidValue paths set
    /// errormsg.
    /// </summary>
    public int LoadConfigurationXml(ref string errormsg) {
      int result;
      string strPathName = pathname + "\\RemotePCAccessConfig.xml";

      if (!System.IO.File.Exists(strPathName)) {
        result = MxError.NotFound;
      } else {
        // Programmatically clear configuration collections 
        this.MachinesIncluded.Clear();
        this.MachinesExcluded.Clear();
        this.MachineOU.Clear();
        this.UserSG.Clear();
        // One counter per known element, in switch order: index 0 is Enabled and index 9 is
        // UserSecurityGroup.
        char[] chrTopElems = new char[10];
        // Indices 0 to 4 count TimerSeconds, the three names and PublishMachineNames left at their
        // values; 5 and 6 count "*" lists; 7 and 8 count empty OU and group entries.
        char[] chrPubElems = new char[9];
        string elementName = "";
        // Turns false when Enabled or PublishMachineNames holds something
        // other than true or false, which ends the read loop at once.
        bool bValidValues = true;

        // Read the XML document
        try {
          using (XmlTextReader reader = new XmlTextReader(strPathName)) {
            // With no resolver, external resources such as DTDs are not fetched.
            reader.XmlResolver = null;
            // Consumes the root start tag whatever its name. If the document does not start with
            // an element, the call throws and the load ends as InvalidXml.
            reader.ReadStartElement();

            // ReadElementString leaves the reader on the node after the element, so the next
            // element is taken from there without another Read().
            while ((reader.NodeType == XmlNodeType.Element || reader.Read()) && bValidValues) {
              if (reader.NodeType == XmlNodeType.Element) {
                elementName = reader.Name;
                // Throws if the element has child elements, and that is also reported as
                // InvalidXml.
                string sValue = reader.ReadElementString().Trim();

                switch (elementName) {
                  case "Enabled":
                    chrTopElems[0]++;
                    sValue = sValue.ToLower();
                    if (sValue == "true") {
                      this.bEnabled = true;
                    } else {
                      if (sValue != "false") bValidValues = false;
                    }
                    break;
                  case "TimerSeconds":
                    chrTopElems[1]++;
                    // A non-numeric value throws and becomes InvalidXml. "0.4" becomes 0. "2.5"
                    // becomes 2, because Convert.ToInt32 rounds halves to even.
                    decimal decSecs = Convert.ToDecimal(sValue);
                    if (decSecs < 1) decSecs = 0m;
                    int iSecs = Convert.ToInt32(decSecs);
                    if (this.TimerSeconds != iSecs) this.TimerSeconds = iSecs; else chrPubElems[0]++;
                    break;
                  case "CatalogName":
                    chrTopElems[2]++;
                    if (this.CatName != sValue) this.CatName = sValue; else chrPubElems[1]++;
                    break;
                  case "DesktopGroup":
                    chrTopElems[3]++;
                    if (this.GrpName != sValue) this.GrpName = sValue; else chrPubElems[2]++;
                    break;
                  case "DesktopGroupPublishedName":
                    chrTopElems[4]++;
                    if (this.GrpPubName != sValue) this.GrpPubName = sValue; else chrPubElems[3]++;
                    break;
                  case "PublishMachineNames":
                    chrTopElems[5]++;
                    sValue = sValue.ToLower();
                    if (sValue == "false") {
                      this.bPublishMachineNames = false;
                    } else {
                      // Only "true" counts as the default. Anything else ends the loop with
                      // InvalidValue.
                      if (sValue == "true") chrPubElems[4]++; else bValidValues = false;
                    }
                    break;
                  case "MachinesIncluded":
                    chrTopElems[6]++;
                    // A repeated "*" is not added twice but is still counted, so two "*" entries
                    // give a count of 2.
                    bool bSkip = this.MachinesIncluded.Contains(sValue) || sValue == "";
                    if (!bSkip) this.MachinesIncluded.Add(sValue);
                    if (sValue == "*") chrPubElems[5]++;
                    break;
                  case "MachinesExcluded":
                    chrTopElems[7]++;
                    bSkip = this.MachinesExcluded.Contains(sValue) || sValue == "";
                    if (!bSkip) this.MachinesExcluded.Add(sValue);
                    if (sValue == "*") chrPubElems[6]++;
                    break;
                  case "MachineOU":
                    chrTopElems[8]++;
                    bSkip = this.MachineOU.Contains(sValue) || sValue == "";
                    if (!bSkip) this.MachineOU.Add(sValue);
                    if (sValue == "") chrPubElems[7]++;
                    break;
                  case "UserSecurityGroup":
                    chrTopElems[9]++;
                    bSkip = this.UserSG.Contains(sValue) || sValue == "";
                    if (!bSkip) this.UserSG.Add(sValue);
                    if (sValue == "") chrPubElems[8]++;
                    break;
                  default:
                    // Any unlisted element name aborts the load as InvalidXml.
                    throw new System.Exception();
                }
              }
            }
          }
        } catch (System.Exception e) {
          // Every exception lands here, including file-open and number-format errors.
          errormsg = e.Message;
          result = MxError.InvalidXml;
          return result;
        }

        if (bValidValues == false) {
          // elementName still holds the element that broke the loop, for example "<Enabled>".
          errormsg = "<" + elementName + ">";
          result = MxError.InvalidValue;
        } else {
          // Check for invalid or missing element or duplicated element
          for (int idx = 0; idx < chrTopElems.Length; idx++) {
            char cFound = chrTopElems[idx];
            if (cFound == 0) {
              result = MxError.MissingElement;
              return result;
            }
            if (cFound > 1) {
              if (idx <= 5) {
                result = MxError.DupeElement;
                return result;
              }
            }
          }

          // Names are checked in this order, and only the first failure is reported.
          if (NameValidator.InvalidName(this.CatName)) {
            errormsg = "<CatalogName>"; result = MxError.InvalidValue;
          } else if (NameValidator.InvalidName(this.GrpName)) {
            errormsg = "<DesktopGroup>"; result = MxError.InvalidValue;
          } else if (NameValidator.InvalidName(this.GrpPubName)) {
            errormsg = "<DesktopGroupPublishedName>"; result = MxError.InvalidValue;

          // On to other possible configuration issues

          } else if (this.bEnabled == false) {
            result = MxError.NotConfigured;
          } else {
            // Check if no machine or user restrictions
            bool bAllAvailableMachines = true;

            // Stays true only if every marker is exactly 1. For example, TimerSeconds 10, default
            // names, PublishMachineNames true, one "*" in each machine list and one empty OU and
            // group gives NotConfigured.
            foreach (char rec in chrPubElems) {
              if (rec != 1) {
                bAllAvailableMachines = false;
                break;
              }
            }

            if (bAllAvailableMachines) {
              result = MxError.NotConfigured;
            } else {
              // bValid is set before the timer check, so it stays true when TimerOutOfRange is
              // returned.
              this.bValid = true;

              // The timer is below 1 only when the XML gave such a value. It is reset to 10, and
              // the caller gets 101 instead of 0.
              if (this.TimerSeconds < 1) {
                this.TimerSeconds = 10;
                result = MxError.TimerOutOfRange;
              } else {
                return 0;
              }
            }
          }
        }
      }
      return result;
    }
  }
}
