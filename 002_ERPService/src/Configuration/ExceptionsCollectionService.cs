/*
 * Shows stored log entries as a read-only list and reports unreported exceptions to a maintenance
 * server. PushLogs reloads the items, groups exceptions that have no issue id by message and stack
 * trace, and posts one report per group through ExceptionData and SendExceptions. Logs that
 * already carry an issue id but no solution version are checked with CheckStatus. Server answers
 * write the issue id and solution version back onto the logs, which are saved in one SaveChanges
 * call, and the highest solution version found is compared with the running version to prompt for
 * an update.
 */
using ERP.Model.Framework;
using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ERP.Service.Configuration
{
    public class ExceptionsCollectionService : CollectionServiceBase<LogInfo, EntityServiceBase<LogInfo>>
    {
        private ICommand _pushLogsCommand;
        /// <summary>
        /// Deletion is always refused, and the permission attribute marks it disabled.
        /// </summary>
        [Permission(Disabled = true)]
        public override bool CanBeDeletedItem
        {
            get
            {
                return false;
            }
        }
        // An entry is not opened for adding or editing: the list has no entry screen.
        [Permission(Disabled = true)]
        public override bool CanBeAddNewItem { get { return false; } }
        [Permission(Disabled = true)]
        public override bool CanBeEditItem { get { return false; } }

        /// <summary>
        /// The account id and product code sent with every report come from here.
        /// </summary>
        public AccountService Account
        {
            get
            {
                return Client.ConfigurationService.AccountService;
            }
        }
        public ICommand PushLogsCommand
        {
            get
            {
                if (_pushLogsCommand == null)
                {
                    _pushLogsCommand = new RelayCommand(p =>
                    {
                        PushLogs();
                    });
                }
                return _pushLogsCommand;
            }
        }

        public void PushLogs()
        {
            // exceptions groups unreported logs by their text; issues groups reported logs still
            // waiting for a solution, by issue id.
            var exceptions = new Dictionary<string, List<LogInfo>>();
            var issues = new Dictionary<int, List<LogInfo>>();
            // Reloads Items so the push works on current data.
            GetItems();
            foreach (var log in Items)
            {
                if (log.IsException && !log.IssueId.HasValue)
                {
                    // Key example: message "Timeout" with stack "at A.B()" gives "Timeout-at
                    // A.B()", so identical errors are sent once.
                    var key = string.Format("{0}-{1}", log.Message, log.StackTrace);
                    if (!exceptions.ContainsKey(key))
                    {
                        exceptions.Add(key, new List<LogInfo>());
                    }
                    exceptions[key].Add(log);
                }
                else if (log.IssueId.HasValue && log.SolutionVersion == null)
                {
                    if (!issues.ContainsKey(log.IssueId.Value))
                    {
                        issues.Add(log.IssueId.Value, new List<LogInfo>());
                    }
                    issues[log.IssueId.Value].Add(log);
                }
            }
            var args = new List<IssueInfo>();
            foreach (var data in exceptions)
            {
                // One report per group: the first log supplies the text and the group size is sent
                // as the quantity, so three identical logs give error_quantity 3.
                var requestData = ExceptionData(data.Value.FirstOrDefault(), data.Value.Count);
                var reponse = SendExceptions(requestData);
                // A null answer leaves the logs unchanged, so the next push sends them again.
                if (reponse != null)
                {
                    args.Add(reponse);
                    foreach (var log in data.Value)
                    {
                        log.IssueId = reponse.id;
                        // With no solution yet the version stays null, so the next push checks
                        // these logs through the issues branch.
                        log.SolutionVersion = reponse.currentSolution?.solutionVersion;
                        DataSource.Logs.Update(log, false);
                    }
                }
            }
            foreach (var data in issues)
            {
                var reponse = CheckStatus(data.Key);
                // Only answers that carry a solution update the logs and join the version check.
                if (reponse != null && reponse.currentSolution != null)
                {
                    args.Add(reponse);
                    foreach (var log in data.Value)
                    {
                        log.SolutionVersion = reponse.currentSolution.solutionVersion;
                        DataSource.Logs.Update(log, false);
                    }
                }
            }
            // The updates staged in both loops are written in this one call.
            DataSource.SaveChanges();

            Version whichVersionSolution = null;
            // Picks the highest parseable solution version, e.g. "2.1.0" and "2.3.0" give 2.3.0;
            // unparsable versions are skipped.
            foreach (var info in args)
            {
                Version v;
                if (info.currentSolution != null && Version.TryParse(info.currentSolution.solutionVersion, out v))
                {
                    if (whichVersionSolution == null || whichVersionSolution < v)
                    {
                        whichVersionSolution = v;
                    }
                }

            }
            // The alert appears only when the running entry assembly is older, and its button
            // calls Client.CheckForUpdate.
            if (whichVersionSolution != null && Assembly.GetEntryAssembly().GetName().Version < whichVersionSolution)
            {
                AlertCollection.ShowAlert(string.Format("Hata yeni versiyonda çözülmüştür, lütfen versiyonu güncelleyiniz: {0} ", whichVersionSolution), MessageType.Info, true, Client.CheckForUpdate, "Güncelle");
            }
        }

        /// <summary>
        /// Blocking GET for one issue; a failed status shows the reason phrase, any exception shows
        /// a fixed no-connection message, and both return null.
        /// </summary>
        public IssueInfo CheckStatus(int id)
        {
            string requestUrl = string.Format("{0}/MaintenanceManagement/CheckStatus/{1}/", this.Client.ConfigurationService.DomainName, id);
            var checkFixClient = new HttpClient
            {
                BaseAddress = new Uri(requestUrl)
            };
            try
            {
                checkFixClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                Task<HttpResponseMessage> responseTask = checkFixClient.GetAsync(requestUrl);
                responseTask.Wait();
                var result = responseTask.Result;
                if (result.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<IssueInfo>(result.Content.ReadAsStringAsync().Result);
                }
                else
                {
                    Client.ShowMessage(result.ReasonPhrase, MessageType.Error, false, null, null);
                    return null;
                }
            }
            catch (Exception)
            {
                Client.ShowMessage("İnternet bağlantısı yok!", MessageType.Info, false, null, null);
                return null;
            }
            finally
            {
                checkFixClient.Dispose();
            }
        }
        public string ExceptionData(LogInfo log, int i)
        {
            // Builds the JSON body with the server's snake_case keys, where i is the group count;
            // the formatted stack trace is sent, while grouping used the raw StackTrace.
            return JsonConvert.SerializeObject(new
            {
                account_uid = Account.AccountId,
                error_stackTrace = log.FormattedStackTrace,
                error_message = log.Message,
                version_info = Assembly.GetEntryAssembly().GetName().Version.ToString(),
                error_quantity = i,
                error_date = log.Date,
                product_code = Account.ProductCode
            });
        }
        /// <summary>
        /// Blocking POST of one report to PushLogsURL, with the same null-on-failure handling as
        /// CheckStatus.
        /// </summary>
        public IssueInfo SendExceptions(string requestData)
        {
            var exceptionClient = new HttpClient
            {
                BaseAddress = new Uri(PushLogsURL)
            };
            exceptionClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            try
            {
                HttpContent content = new StringContent(requestData, Encoding.UTF8, "application/json");
                Task<HttpResponseMessage> responseTask = exceptionClient.PostAsync(PushLogsURL, content);
                responseTask.Wait();
                var result = responseTask.Result;
                if (result.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<IssueInfo>(result.Content.ReadAsStringAsync().Result);
                }
                else
                {
                    Client.ShowMessage(result.ReasonPhrase, MessageType.Error, false, null, null);
                    return null;
                }
            }
            catch (Exception)
            {
                Client.ShowMessage("İnternet bağlantısı yok!", MessageType.Info, false, null, null);
            }
            finally
            {
                exceptionClient.Dispose();
            }
            return null;
        }
        public string PushLogsURL
        {
            get
            {
                return string.Format("{0}/MaintenanceManagement/HandleException/", this.Client.ConfigurationService.DomainName);
            }
        }
        /// <summary>
        /// Server answer for a report or a status check; currentSolution is null until a fix
        /// exists.
        /// </summary>
        public class IssueInfo
        {
            public int id
            {
                get; set;
            }
            public string description
            {
                get; set;
            }
            public bool isSolved
            {
                get; set;
            }
            public SolutionInfo currentSolution
            {
                get; set;
            }
        }
        public class SolutionInfo
        {
            public string description
            {
                get; set;
            }
            public string solutionVersion
            {
                get; set;
            }
            public DateTime solutionDate
            {
                get; set;
            }
        }
    }
}
