// Stand-in for Windows PowerShell running the Exchange Management Shell: the commands XmonAgentRegister
// issues, run against a stand-in Exchange organisation kept in one XML file (path in the environment
// variable EXCHANGE_ORGANIZATION_FILE, default ExchangeOrganization.xml in the working directory).
// A missing object or a value that cannot be bound is a terminating error (RuntimeException); an object that
// already exists is a non-terminating one (Pipeline.Error). Commands imported from a remote session report all
// their errors as non-terminating ones, as implicit remoting does.
namespace System.Management.Automation.Runspaces
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;

    internal static class ExchangeShell
    {
        /// <summary>One command's run: its bound parameters, its input and the organisation.</summary>
        private sealed class Call
        {
            internal Runspace m_cRunspace;
            internal XElement m_cOrg;
            internal Dictionary<string, object> m_cArgs;
            internal List<PSObject> m_cInput;
            internal Collection<object> m_cErrors;

            internal bool Has(string sName) => m_cArgs.ContainsKey(sName);

            internal object Value(string sName) => m_cArgs.TryGetValue(sName, out object oValue) ? oValue : null;

            /// <summary>A mandatory parameter's value as text.</summary>
            internal string Text(string sName) => Value(sName)?.ToString() ?? throw new RuntimeException($"Cannot process command because of one or more missing mandatory parameters: {sName}.");

            /// <summary>Writes a non-terminating error; the command outputs nothing.</summary>
            internal PSObject[] Error(string sMessage)
            {
                m_cErrors.Add(sMessage);
                return None;
            }
        }

        private sealed class Cmdlet
        {
            internal readonly bool m_bExchange;
            internal readonly string[] m_aParams;
            internal readonly Func<Call, IEnumerable<PSObject>> m_fnRun;

            /// <summary>sParams: the parameter names, the first one positional; a command takes pipeline input only through InputObject or Instance.</summary>
            internal Cmdlet(bool bExchange, string sParams, Func<Call, IEnumerable<PSObject>> fnRun)
            {
                m_bExchange = bExchange;
                m_aParams = sParams.Split(' ');
                m_fnRun = fnRun;
            }
        }

        private static readonly PSObject[] None = new PSObject[0];
        private const string c_sEwsParams = "EWSMaxConcurrency EwsCutoffBalance EwsMaxBurst EwsRechargeRate EWSPercentTimeInAD EWSPercentTimeInCAS EWSPercentTimeInMailboxRPC EWSFastSearchTimeoutInSeconds EWSFindCountLimit";
        private static readonly string[] s_aAccessRights = { "FullAccess", "SendAs", "ExternalAccount", "DeleteItem", "ReadPermission", "ChangePermission", "ChangeOwner" };

        private static readonly Dictionary<string, Cmdlet> s_cCommands = new Dictionary<string, Cmdlet>(StringComparer.OrdinalIgnoreCase)
        {
            // Windows PowerShell's own commands
            ["Select-Object"] = new Cmdlet(false, "Property InputObject", SelectObject),
            ["Restart-Service"] = new Cmdlet(false, "Name Force", RestartService),
            ["New-PSSession"] = new Cmdlet(false, "ConfigurationName ConnectionUri", NewPSSession),
            ["Import-PSSession"] = new Cmdlet(false, "Session", c =>
            {
                if (!(c.Value("Session") is PSObject))
                {
                    throw new RuntimeException("Cannot validate argument on parameter 'Session'. The argument is null. Provide a valid value for the argument, and then try running the command again.");
                }
                // No commands are taken from the session here: setting the two flags is all that
                // happens, where Import-PSSession builds local proxy commands from what the remote
                // session exports.
                c.m_cRunspace.m_bExchange = c.m_cRunspace.m_bRemote = true;
                return None;
            }),
            // Exchange Management Shell
            ["Get-TransportAgent"] = new Cmdlet(true, "Identity", c => c.Has("Identity") ? new[] { Agent(Find(c.m_cOrg, c.Text("Identity"), "TransportAgent")) } : Agents(c.m_cOrg).Select(Agent)),
            ["Install-TransportAgent"] = new Cmdlet(true, "Name TransportAgentFactory AssemblyPath", InstallTransportAgent),
            ["Uninstall-TransportAgent"] = new Cmdlet(true, "Identity Confirm", c =>
            {
                // The Confirm argument is bound but never read, so the agent is removed without
                // any prompt whatever its value, whereas Exchange's Uninstall-TransportAgent asks
                // for confirmation unless it is turned off.
                XElement cAgent = Find(c.m_cOrg, c.Text("Identity"), "TransportAgent");
                cAgent.Remove();
                Renumber(Agents(c.m_cOrg));
                return None;
            }),
            ["Enable-TransportAgent"] = new Cmdlet(true, "Identity Confirm", c => EnableAgent(c, true)),
            ["Disable-TransportAgent"] = new Cmdlet(true, "Identity Confirm", c => EnableAgent(c, false)),
            ["Set-TransportAgent"] = new Cmdlet(true, "Identity Priority", SetTransportAgent),
            ["Get-ContentFilterConfig"] = new Cmdlet(true, "", c => new[] { new PSObject().Add("QuarantineMailbox", (string)One(c.m_cOrg, "ContentFilterConfig").Attribute("QuarantineMailbox")) }),
            ["Set-ContentFilterConfig"] = new Cmdlet(true, "QuarantineMailbox", c =>
            {
                string sMailbox = (string)c.Value("QuarantineMailbox");
                if (!string.IsNullOrEmpty(sMailbox) && !Regex.IsMatch(sMailbox, @"^[^@\s]+@[^@\s]+$"))
                {
                    throw new RuntimeException($"Cannot bind parameter 'QuarantineMailbox'. Cannot convert value \"{sMailbox}\" to type \"Microsoft.Exchange.Data.SmtpAddress\".");
                }
                One(c.m_cOrg, "ContentFilterConfig").SetAttributeValue("QuarantineMailbox", string.IsNullOrEmpty(sMailbox) ? null : sMailbox);
                return None;
            }),
            ["New-ThrottlingPolicy"] = new Cmdlet(true, "Name " + c_sEwsParams, NewThrottlingPolicy),
            ["Set-ThrottlingPolicyAssociation"] = new Cmdlet(true, "Identity ThrottlingPolicy", c =>
            {
                XElement cMailbox = Find(c.m_cOrg, c.Text("Identity"), "Mailbox");
                cMailbox.SetAttributeValue("ThrottlingPolicy", NameOf(Find(c.m_cOrg, c.Text("ThrottlingPolicy"), "ThrottlingPolicy")));
                return None;
            }),
            ["New-ManagementRoleAssignment"] = new Cmdlet(true, "Name Role User", c =>
            {
                string sName = CheckName(c.Text("Name"));
                XElement cUser = Find(c.m_cOrg, c.Text("User"), "Mailbox");
                if (c.m_cOrg.Elements("RoleAssignment").Any(e => Same(NameOf(e), sName)))
                {
                    return c.Error($"The role assignment '{sName}' already exists.");
                }
                XElement cAssignment = new XElement("RoleAssignment", new XAttribute("Name", sName), new XAttribute("Role", c.Text("Role")), new XAttribute("User", NameOf(cUser)));
                c.m_cOrg.Add(cAssignment);
                return new[] { Obj(cAssignment) };
            }),
            ["Get-ExchangeServer"] = new Cmdlet(true, "", c => c.m_cOrg.Elements("Server").Select(e => Obj(e, "DistinguishedName", Dn(e), "IsClientAccessServer", ((string)e.Attribute("ServerRole") ?? "").Contains("ClientAccess")))),
            ["Get-MailboxDatabase"] = new Cmdlet(true, "", c => c.m_cOrg.Elements("MailboxDatabase").Select(e => Obj(e, "DistinguishedName", Dn(e)))),
            // -Instance binds the permissions an earlier Add-ADPermission writes: the command runs once for each of them, with its own parameters.
            ["Add-ADPermission"] = new Cmdlet(true, "Identity User ExtendedRights Instance", c => Enumerable.Range(0, Math.Max(1, c.m_cInput.Count)).Select(i =>
            {
                XElement cTarget = Find(c.m_cOrg, c.Text("Identity"), "Server", "MailboxDatabase");
                XElement cUser = Find(c.m_cOrg, c.Text("User"), "Mailbox");
                return Obj(Grant(cTarget, "ADPermission", NameOf(cUser), "ExtendedRights", c.Text("ExtendedRights")), "Identity", Dn(cTarget));
            })),
            ["Get-Mailbox"] = new Cmdlet(true, "ResultSize Filter", GetMailbox),
            ["Add-MailboxPermission"] = new Cmdlet(true, "Identity User AccessRights", c =>
            {
                XElement cMailbox = Find(c.m_cOrg, c.Text("Identity"), "Mailbox");
                XElement cUser = Find(c.m_cOrg, c.Text("User"), "Mailbox");
                string sRights = s_aAccessRights.FirstOrDefault(s => Same(s, c.Text("AccessRights")))
                    ?? throw new RuntimeException($"Cannot bind parameter 'AccessRights'. Cannot convert value \"{c.Text("AccessRights")}\" to type \"Microsoft.Exchange.Management.RecipientTasks.MailboxRights\".");
                return new[] { Obj(Grant(cMailbox, "MailboxPermission", NameOf(cUser), "AccessRights", sRights), "Identity", NameOf(cMailbox)) };
            }),
        };

        private static string FilePath
        {
            get
            {
                string sPath = Environment.GetEnvironmentVariable("EXCHANGE_ORGANIZATION_FILE");
                return string.IsNullOrEmpty(sPath) ? "ExchangeOrganization.xml" : sPath;
            }
        }

        /// <summary>The organisation; a new one has this computer as its one Exchange server, one mailbox database and no mailbox.</summary>
        private static XDocument Load()
        {
            if (File.Exists(FilePath))
            {
                return XDocument.Load(FilePath);
            }
            string sServer = Dns.GetHostName().Split('.')[0];
            return new XDocument(new XElement("ExchangeOrganization",
                new XElement("Server", new XAttribute("Name", sServer), new XAttribute("AdminDisplayVersion", "Version 15.1 (Build 2507.6)"), new XAttribute("ServerRole", "Mailbox, ClientAccess")),
                new XElement("MailboxDatabase", new XAttribute("Name", "Mailbox Database " + new Random().Next(1000000000, int.MaxValue)), new XAttribute("Server", sServer))));
        }

        internal static Collection<PSObject> Run(Runspace cRunspace, CommandCollection cCommands, Collection<object> cErrors)
        {
            XDocument cDoc = Load();
            try
            {
                List<PSObject> cObjects = new List<PSObject>();
                foreach (Command cCommand in cCommands)
                {
                    Dictionary<string, object> cArgs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    List<object> cPositional = new List<object>();
                    string sVariable = null;
                    string sName = cCommand.CommandText;
                    if (cCommand.IsScript)
                    {
                        sName = ParseScript(cRunspace, sName, cArgs, cPositional, out sVariable);
                    }
                    else
                    {
                        foreach (CommandParameter cParam in cCommand.Parameters)
                        {
                            cArgs[cParam.Name] = cParam.Value;
                        }
                    }
                    // Each command runs to completion and the next one receives its whole output
                    // list at once, whereas a PowerShell pipeline streams objects from one command
                    // to the next as they are written.
                    cObjects = RunCommand(cRunspace, cDoc.Root, sName, cArgs, cPositional, cObjects, cErrors);
                    if (sVariable != null)
                    {
                        cRunspace.m_cVariables[sVariable] = cObjects.Count == 0 ? null : cObjects.Count == 1 ? cObjects[0] : (object)cObjects.ToArray();
                        cObjects = new List<PSObject>();
                    }
                }
                return new Collection<PSObject>(cObjects);
            }
            finally
            {
                cDoc.Save(FilePath);
            }
        }

        /// <summary>Parses "[$variable =] Command -Name value ... positional": values may be quoted or $variables.</summary>
        private static string ParseScript(Runspace cRunspace, string sScript, Dictionary<string, object> cArgs, List<object> cPositional, out string sVariable)
        {
            Match cMatch = Regex.Match(sScript, @"^\s*(?:\$(\w+)\s*=\s*)?(\S*)(.*)$", RegexOptions.Singleline);
            sVariable = cMatch.Groups[1].Success ? cMatch.Groups[1].Value : null;
            string sParam = null;
            foreach (Match cToken in Regex.Matches(cMatch.Groups[3].Value, @"""[^""]*""|'[^']*'|\S+"))
            {
                string s = cToken.Value;
                if (Regex.IsMatch(s, "^-[A-Za-z]"))
                {
                    if (sParam != null)
                    {
                        cArgs[sParam] = true;
                    }
                    sParam = s.Substring(1);
                    continue;
                }
                object oValue = s;
                // Quotes are only stripped here: unlike PowerShell, a double-quoted value gets no
                // $variable expansion and no backtick escapes, and a form such as -Name:value is
                // read as one parameter named "Name:value", which then fails to bind.
                if (s[0] == '"' || s[0] == '\'')
                {
                    oValue = s.Substring(1, s.Length - 2);
                }
                else if (s[0] == '$')
                {
                    oValue = cRunspace.m_cVariables.TryGetValue(s.Substring(1), out object oVar) ? oVar : null;
                }
                if (sParam != null)
                {
                    cArgs[sParam] = oValue;
                    sParam = null;
                }
                else
                {
                    cPositional.Add(oValue);
                }
            }
            if (sParam != null)
            {
                cArgs[sParam] = true;
            }
            return cMatch.Groups[2].Value;
        }

        private static List<PSObject> RunCommand(Runspace cRunspace, XElement cOrg, string sName, Dictionary<string, object> cArgs, List<object> cPositional, List<PSObject> cInput, Collection<object> cErrors)
        {
            if (!s_cCommands.TryGetValue(sName, out Cmdlet cCmdlet) || (cCmdlet.m_bExchange && !cRunspace.m_bExchange))
            {
                throw new RuntimeException($"The term '{sName}' is not recognized as the name of a cmdlet, function, script file, or operable program.");
            }
            Dictionary<string, object> cBound = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, object> cArg in cArgs)
            {
                // Parameter names must match in full, ignoring case, whereas PowerShell also
                // accepts any unambiguous prefix of a parameter name.
                string sParam = cCmdlet.m_aParams.FirstOrDefault(s => Same(s, cArg.Key))
                    ?? throw new RuntimeException($"A parameter cannot be found that matches parameter name '{cArg.Key}'.");
                cBound[sParam] = cArg.Value;
            }
            foreach (object oValue in cPositional)
            {
                if (cBound.ContainsKey(cCmdlet.m_aParams[0]))
                {
                    throw new RuntimeException($"A positional parameter cannot be found that accepts argument '{oValue}'.");
                }
                cBound[cCmdlet.m_aParams[0]] = oValue;
            }
            if (cInput.Count > 0 && !cCmdlet.m_aParams.Contains("InputObject") && !cCmdlet.m_aParams.Contains("Instance"))
            {
                // As in PowerShell: a command that takes no pipeline input (here all but Select-Object and Add-ADPermission)
                // cannot bind the previous command's output, and does not run for it.
                foreach (PSObject cObject in cInput)
                {
                    cErrors.Add("The input object cannot be bound to any parameters for the command either because the command does not take pipeline input or the input and its properties do not match any of the parameters that take pipeline input.");
                }
                return new List<PSObject>();
            }
            Call cCall = new Call { m_cRunspace = cRunspace, m_cOrg = cOrg, m_cArgs = cBound, m_cInput = cInput, m_cErrors = cErrors };
            try
            {
                return cCmdlet.m_fnRun(cCall).ToList();
            }
            catch (RuntimeException e) when (cCmdlet.m_bExchange && cRunspace.m_bRemote)
            {
                cErrors.Add(e.Message);
                return new List<PSObject>();
            }
        }

        private static IEnumerable<PSObject> SelectObject(Call c)
        {
            object oProperty = c.Value("Property");
            string[] aNames = oProperty is string s ? new[] { s }
                : oProperty is IEnumerable cNames ? cNames.Cast<object>().Select(o => o.ToString()).ToArray()
                : throw new RuntimeException("Cannot process command because of one or more missing mandatory parameters: Property.");
            // Only pipeline input is selected from, so an -InputObject argument binds but is
            // ignored, whereas Select-Object processes the object given to -InputObject.
            return c.m_cInput.Select(o =>
            {
                PSObject cSelected = new PSObject();
                foreach (string sName in aNames)
                {
                    cSelected.Add(sName, o.Properties[sName]?.Value);
                }
                return cSelected;
            }).ToList();
        }

        /// <summary>Only the Exchange transport service exists; its restarts are counted.</summary>
        private static IEnumerable<PSObject> RestartService(Call c)
        {
            string sName = c.Text("Name");
            if (!Same(sName, "MSExchangeTransport"))
            {
                return c.Error($"Cannot find any service with service name '{sName}'.");
            }
            XElement cService = One(c.m_cOrg, "TransportService");
            // No service is stopped or started: the Restarts counter in the organisation file is
            // all that changes, whereas Restart-Service stops the service and starts it again.
            cService.SetAttributeValue("Restarts", ((int?)cService.Attribute("Restarts") ?? 0) + 1);
            return None;
        }

        /// <summary>Connects to an Exchange server of version 14 or later named by the URI's host (its first label).</summary>
        private static IEnumerable<PSObject> NewPSSession(Call c)
        {
            // No WinRM connection is made or tested: the outcome rests only on the servers listed
            // in the organisation file, and the object returned carries just two names instead of
            // a live PSSession.
            string sHost = Regex.Match(c.Text("ConnectionUri"), @"^\w+://([^/:]+)").Groups[1].Value;
            XElement cServer = c.m_cOrg.Elements("Server").FirstOrDefault(e => Same(NameOf(e), sHost.Split('.')[0])
                && int.Parse("0" + Regex.Match((string)e.Attribute("AdminDisplayVersion") ?? "", @"\d+").Value) >= 14);
            if (cServer == null || !Same(c.Text("ConfigurationName"), "Microsoft.Exchange"))
            {
                return c.Error($"[{sHost}] Connecting to remote server {sHost} failed with the following error message : The WinRM client cannot process the request.");
            }
            return new[] { new PSObject().Add("ComputerName", NameOf(cServer)).Add("ConfigurationName", c.Text("ConfigurationName")) };
        }

        private static IEnumerable<PSObject> InstallTransportAgent(Call c)
        {
            string sName = c.Text("Name");
            string sPath = c.Text("AssemblyPath");
            if (c.m_cOrg.Elements("TransportAgent").Any(e => Same((string)e.Attribute("Identity"), sName)))
            {
                return c.Error($"Transport agent '{sName}' already exists.");
            }
            // The assembly is only checked to exist, never loaded, and the factory name is stored
            // unchecked, whereas Exchange's Install-TransportAgent loads the assembly and fails
            // when it holds no such factory type.
            if (!File.Exists(sPath))
            {
                throw new RuntimeException($"The transport agent assembly '{sPath}' couldn't be found.");
            }
            // A new agent is installed disabled, after the others.
            XElement cAgent = new XElement("TransportAgent", new XAttribute("Identity", sName), new XAttribute("Enabled", false),
                new XAttribute("Priority", Agents(c.m_cOrg).Count + 1), new XAttribute("TransportAgentFactory", c.Text("TransportAgentFactory")), new XAttribute("AssemblyPath", sPath));
            c.m_cOrg.Add(cAgent);
            return new[] { Agent(cAgent) };
        }

        private static IEnumerable<PSObject> EnableAgent(Call c, bool bEnable)
        {
            Find(c.m_cOrg, c.Text("Identity"), "TransportAgent").SetAttributeValue("Enabled", bEnable);
            return None;
        }

        /// <summary>Priorities stay unique and consecutive from 1: the agent moves and the others shift.</summary>
        private static IEnumerable<PSObject> SetTransportAgent(Call c)
        {
            XElement cAgent = Find(c.m_cOrg, c.Text("Identity"), "TransportAgent");
            if (c.Has("Priority"))
            {
                List<XElement> cAgents = Agents(c.m_cOrg);
                if (!int.TryParse(c.Text("Priority"), out int nPriority))
                {
                    throw new RuntimeException($"Cannot bind parameter 'Priority'. Cannot convert value \"{c.Text("Priority")}\" to type \"System.Int32\".");
                }
                if (nPriority < 1 || nPriority > cAgents.Count)
                {
                    throw new RuntimeException($"The priority must be between 1 and {cAgents.Count}.");
                }
                cAgents.Remove(cAgent);
                cAgents.Insert(nPriority - 1, cAgent);
                Renumber(cAgents);
            }
            return None;
        }

        /// <summary>EWS budget values are "Unlimited", a whole number, or null (not limited by this policy).</summary>
        private static IEnumerable<PSObject> NewThrottlingPolicy(Call c)
        {
            string sName = CheckName(c.Text("Name"));
            if (c.m_cOrg.Elements("ThrottlingPolicy").Any(e => Same(NameOf(e), sName)))
            {
                return c.Error($"The throttling policy '{sName}' already exists.");
            }
            XElement cPolicy = new XElement("ThrottlingPolicy", new XAttribute("Name", sName));
            foreach (KeyValuePair<string, object> cArg in c.m_cArgs.Where(a => !Same(a.Key, "Name")))
            {
                string sValue = cArg.Value?.ToString() ?? "";
                if (sValue.Length > 0 && !Same(sValue, "Unlimited") && !uint.TryParse(sValue, out uint n))
                {
                    throw new RuntimeException($"Cannot bind parameter '{cArg.Key}'. Cannot convert value \"{sValue}\" to type \"Microsoft.Exchange.Data.Unlimited`1[System.UInt32]\".");
                }
                cPolicy.SetAttributeValue(cArg.Key, sValue);
            }
            c.m_cOrg.Add(cPolicy);
            return new[] { Obj(cPolicy) };
        }

        /// <summary>-Filter: comparisons (Property -eq|-ne "value") joined by -and/-or, left to right; -ResultSize: a number or Unlimited, 1000 if not given.</summary>
        private static IEnumerable<PSObject> GetMailbox(Call c)
        {
            IEnumerable<XElement> cMailboxes = c.m_cOrg.Elements("Mailbox");
            if (c.Has("Filter"))
            {
                string sFilter = c.Text("Filter");
                List<Match> cTerms = new List<Match>();
                int nPos = 0;
                // Only -eq and -ne are understood, compared as case-insensitive text; OPATH
                // filters in Exchange also take operators such as -like and -not, which here end
                // the match and so give a syntax error.
                foreach (Match cTerm in Regex.Matches(sFilter, @"\s*(?:(-and|-or)|\(?\s*(\w+)\s+-(eq|ne)\s+(?:""([^""]*)""|'([^']*)')\s*\)?)\s*", RegexOptions.IgnoreCase))
                {
                    if (cTerm.Index != nPos)
                    {
                        break;
                    }
                    nPos += cTerm.Length;
                    cTerms.Add(cTerm);
                }
                if (nPos != sFilter.Length || cTerms.Count == 0)
                {
                    throw new RuntimeException($"Cannot bind parameter 'Filter' to the target. Invalid filter syntax: \"{sFilter}\".");
                }
                cMailboxes = cMailboxes.Where(e =>
                {
                    bool? bResult = null;
                    string sOperator = "-or";
                    foreach (Match cTerm in cTerms)
                    {
                        if (cTerm.Groups[1].Success)
                        {
                            sOperator = cTerm.Groups[1].Value.ToLowerInvariant();
                            continue;
                        }
                        string sActual = e.Attributes().FirstOrDefault(a => Same(a.Name.LocalName, cTerm.Groups[2].Value))?.Value;
                        bool bTerm = Same(sActual, cTerm.Groups[4].Success ? cTerm.Groups[4].Value : cTerm.Groups[5].Value) == Same(cTerm.Groups[3].Value, "eq");
                        bResult = bResult == null ? bTerm : sOperator == "-and" ? bResult.Value && bTerm : bResult.Value || bTerm;
                    }
                    return bResult == true;
                });
            }
            string sSize = c.Has("ResultSize") ? c.Text("ResultSize") : "1000";
            int nSize = Same(sSize, "Unlimited") ? int.MaxValue : int.TryParse(sSize, out int n) && n > 0 ? n
                : throw new RuntimeException($"Cannot bind parameter 'ResultSize'. Cannot convert value \"{sSize}\" to type \"Microsoft.Exchange.Data.Unlimited`1[System.UInt32]\".");
            return cMailboxes.Take(nSize).Select(e => Obj(e, "DistinguishedName", Dn(e))).ToList();
        }

        private static bool Same(string s1, string s2) => string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase);

        private static string NameOf(XElement cElement) => (string)cElement.Attribute("Name");

        private static string Dn(XElement cElement)
        {
            string sName = cElement.Name.LocalName;
            return "CN=" + NameOf(cElement) + ",CN=" + (sName == "Mailbox" ? "Users" : sName == "Server" ? "Servers" : sName == "MailboxDatabase" ? "Databases" : sName) + ",CN=" + ((string)cElement.Parent.Attribute("Name") ?? "First Organization");
        }

        /// <summary>Exchange object names hold at most 64 characters.</summary>
        private static string CheckName(string sName)
        {
            if (sName.Length > 64)
            {
                throw new RuntimeException($"The length of the property is too long. The maximum length is 64 and the length of the value provided is {sName.Length}.");
            }
            return sName;
        }

        /// <summary>The organisation's one element of that name, created if missing.</summary>
        private static XElement One(XElement cOrg, string sName)
        {
            XElement cElement = cOrg.Element(sName);
            if (cElement == null)
            {
                cOrg.Add(cElement = new XElement(sName));
            }
            return cElement;
        }

        /// <summary>Finds an object by name, identity, alias, primary SMTP address or distinguished name; a missing object is a terminating error.</summary>
        private static XElement Find(XElement cOrg, string sIdentity, params string[] aKinds)
        {
            return cOrg.Elements().FirstOrDefault(e => aKinds.Contains(e.Name.LocalName)
                    && new[] { NameOf(e), (string)e.Attribute("Identity"), (string)e.Attribute("Alias"), (string)e.Attribute("PrimarySmtpAddress"), e.Attribute("Name") != null ? Dn(e) : null }.Any(s => Same(s, sIdentity)))
                ?? throw new RuntimeException($"The operation couldn't be performed because object '{sIdentity}' couldn't be found.");
        }

        /// <summary>Adds a permission entry (User, right) under the object unless it is there already.</summary>
        private static XElement Grant(XElement cTarget, string sKind, string sUser, string sRightName, string sRight)
        {
            XElement cEntry = cTarget.Elements(sKind).FirstOrDefault(e => Same((string)e.Attribute("User"), sUser) && Same((string)e.Attribute(sRightName), sRight));
            if (cEntry == null)
            {
                cTarget.Add(cEntry = new XElement(sKind, new XAttribute("User", sUser), new XAttribute(sRightName, sRight)));
            }
            return cEntry;
        }

        private static List<XElement> Agents(XElement cOrg) => cOrg.Elements("TransportAgent").OrderBy(e => (int?)e.Attribute("Priority") ?? int.MaxValue).ToList();

        private static void Renumber(List<XElement> cAgents)
        {
            for (int i = 0; i < cAgents.Count; i++)
            {
                cAgents[i].SetAttributeValue("Priority", i + 1);
            }
        }

        private static PSObject Agent(XElement cAgent) => Obj(cAgent, "Enabled", (bool)cAgent.Attribute("Enabled"), "Priority", (int)cAgent.Attribute("Priority"));

        /// <summary>An output object: the element's attributes as text, then the given typed or computed properties.</summary>
        private static PSObject Obj(XElement cElement, params object[] aExtra)
        {
            PSObject cObject = new PSObject();
            foreach (XAttribute cAttribute in cElement.Attributes())
            {
                cObject.Add(cAttribute.Name.LocalName, cAttribute.Value);
            }
            for (int i = 0; i < aExtra.Length; i += 2)
            {
                cObject.Add((string)aExtra[i], aExtra[i + 1]);
            }
            return cObject;
        }
    }
}
