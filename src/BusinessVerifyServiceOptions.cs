/*
 * Keeps per-hospital state in the runtime cache: a list of terminals that asked for a licence, the
 * licence JSON fetched from a remote authorization service, and a list of terminal desktop module
 * configs awaiting a database write. Every public entry except QueryUnAvailableModules first calls
 * CheckAppConfigFileAndContent, because appId and serviceUrl come from the XML config file and
 * form both the cache keys and the request URLs. VerifyServiceOptions queues the caller's terminal
 * and uses the cached licence JSON if present; otherwise it fetches it, uploads unknown product
 * names and queued terminals, and then picks the config for the product or the "*" entry.
 * UploadTerminalDesktopConfig merges a desktop config into the cached list and, when no sync is
 * pending, starts a thread that sleeps and then writes the list through SSMProvider. A cached
 * counter acts as the pending flag, and the thread resets it after the write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.IO;
using System.Data;
using System.Net;

using System.Threading;

using MedicalManage.Model.Core;
using MedicalManage.Interface.DAL.GALNOVIK;
using MedicalManage.Common.Log4Net;
using MedicalManage.Common.Serialize;
using MedicalManage.Common.Serialize.Json;
using MedicalManage.Common.Runtime;
using MedicalManage.Common.Http;
using MedicalManage.Common.Configs;


namespace MedicalManage.Business.Core
{
    /// <summary>
    /// Per-hospital licence checks and terminal reporting. All shared state lives in the runtime
    /// cache under keys suffixed with appId, and the public entry points of every instance
    /// serialize access to it through the static lockObj.
    /// </summary>
    public class BusinessVerifyServiceOptions : MedicalManage.Business.Common.ServiceBusiness
    {
        /// <summary>
        /// 终端配置缓存锁
        /// </summary>
        private static object lockObj = new object();

        #region 配置文件变量
        /// <summary>
        /// 应用ID
        /// </summary>
        private string appId = string.Empty;
        /// <summary>
        /// 服务器url
        /// </summary>
        private string serviceUrl = string.Empty;
        /// <summary>
        /// 缓存超时
        /// </summary>
        private int session_timeout = 10;
        /// <summary>
        /// 发送数据超时
        /// </summary>
        private int send_data_timeout = 2000;

        /// <summary>
        /// 桌面配置入库延时
        /// </summary>
        private int desktopConfigSyncProcDelayMilliSecond = 600000;
        #endregion

        /// <summary>
        /// 构造终端配置对象
        /// </summary>
        public BusinessVerifyServiceOptions()
        {

        }

        #region 公共方法

        /// <summary>
        /// 获取系统服务配置
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public string VerifyServiceOptions(VerifyServiceOptionsInputParam input)
        {
            // Stays empty when the config check fails, when no licence JSON is available, or when
            // no entry matches, so callers receive "" rather than null in those cases.
            string result = string.Empty;
            object serviceOptions = null;

            // The lock covers the config reload as well, since CheckAppConfigFileAndContent
            // rewrites appId and serviceUrl, and the cached lists are changed in place by the
            // queue helpers.
            lock (lockObj)
            {
                ///检测配置文件
                bool started = CheckAppConfigFileAndContent();
                // Without both appId and serviceUrl nothing is queued, no request is sent and ""
                // is returned.
                if (started)
                {
                    ///存储终端配置
                    EnqueueClientOptions(input);

                    ///读取缓存服务器配置
                    serviceOptions = GetCacheServiceOption(appId);

                    ///如果缓存不存在，则重新获取服务器配置
                    if (serviceOptions == null)
                    {
                        ///重新连接服务器
                        serviceOptions = GetOptionFromServer();
                        // A failed GET returns an empty string, not null. ConvertToOption then
                        // yields null, and FindUploadProducts treats that as "server lists no
                        // products", so every queued product name is uploaded.
                        if (serviceOptions != null)
                        {
                            //转换配置
                            List<VerifyServiceOptionsContentItem> requestOptions = ConvertToOption(serviceOptions);

                            ///查找手动配置
                            List<string> uploadProductNames = FindUploadProducts(requestOptions);
                            // Null here means no terminal is queued. An empty list means every
                            // queued product is already known to the server; it is still passed on
                            // and posted as an empty JSON list.
                            if (uploadProductNames != null)
                            {
                                /// 上传手动配置
                                UploadProductNameToService(uploadProductNames);
                            }
                        }

                        ///从终端配置缓存中读取，并上传到服务，组成上传服务器的配置json
                        List<VerifyServiceOptionsInputParam> clientOptions = DequeueClientOptions();
                        // This block only runs when the cached licence JSON was missing, so
                        // terminals queued while it is cached wait for it to expire. With
                        // session_timeout 10, a terminal queued 3 seconds after a fetch is
                        // uploaded by the first call at least 7 seconds later. The queue is
                        // cleared without checking the POST result.
                        if (clientOptions != null)
                        {
                            ///上传配置到服务器
                            UploadClientOptionsToService(clientOptions);

                            ///清理终端配置，保证所有终端配置都只上传一次
                            ClearClientOptions();
                        }
                    }

                    ///获取授权配置
                    if (serviceOptions != null)
                    {
                        // The JSON string is parsed again on every call. An empty string from a
                        // failed GET parses to null, and the lookup then returns "".
                        List<VerifyServiceOptionsContentItem> options = ConvertToOption(serviceOptions);

                        ///查找终端授权
                        result = FindTerminalOption(input.TerminalMac, input.ProductName, options);
                        ///返回终端授权
                    }

                }
            }
            // The result is the config string of the matched entry, passed through unchanged.
            return result;
        }


        /// <summary>
        /// 上传终端桌面配置
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public string UploadTerminalDesktopConfig(UploadTerminalDesktopConfigInputParam input)
        {
            // Nothing assigns this, so the method returns "" in every case; the outcome of the
            // delayed database write never reaches the caller.
            string result = string.Empty;

            // Holding the lock here means a config merge cannot run while the sync thread is
            // writing the same cached list, and vice versa.
            lock (lockObj)
            {
                ///检测配置文件
                bool started = CheckAppConfigFileAndContent();
                if (started)
                {
                    ///缓存桌面配置
                    EnqueueTerminalDesktopConfig(input);

                    // The counter works as a flag: a missing entry reads as 0, meaning no sync is
                    // pending, and 1 means a thread is sleeping before its write.
                    int terminalDesktopConfigCount = DequeueTerminalDesktopConfigCount();

                    if (terminalDesktopConfigCount == 0)
                    {
                        // The flag is set before the thread starts, so uploads that arrive during
                        // the delay only merge into the cached list. With the default 600000 ms,
                        // every upload in the next ten minutes is written by this one sync.
                        SetCacheTerminalDesktopConfigCount(appId, 1);

                        ///启动处理线程
                        ThreadStart threadStart = () =>
                        {
                            //延时等待
                            Thread.Sleep(desktopConfigSyncProcDelayMilliSecond);

                            // The sync and the reset run under lockObj, so uploads wait rather
                            // than change the cached lists while they are written.
                            lock (lockObj)
                            {
                                // The write runs inside the lock taken after the sleep, not inside
                                // the caller's lock, which has been released long before.
                                try
                                {
                                    //进行数据整合
                                    SyncDesktopConfigToDatabase();
                                }
                                catch (Exception ex)
                                {
                                    // The configs stay cached, so the next delayed sync writes them.
                                    WriteError(ex);
                                }

                                // Once it is reset, the next upload starts a new delayed sync.
                                SetCacheTerminalDesktopConfigCount(appId, 0);
                            }
                        };
                        // The thread is neither stored nor joined. A new Thread is a foreground
                        // thread by default, so a pending sync keeps the process alive until it
                        // finishes.
                        Thread thread = new Thread(threadStart);
                        thread.Start();
                    }
                }
            }
            // The caller returns at once; the database write happens on the thread only after the
            // delay.
            return result;
        }


        /// <summary>
        /// 获取当前没有权限的菜单
        /// </summary>
        /// <param name="productName"></param>
        /// <returns></returns>
        public List<string> QueryUnAvailableModules(string productName)
        {
            // Takes no lock and skips the config check; the list comes straight from SSMProvider
            // for the given product name.
            SSMProvider ssmProvider = new SSMProvider();
            List<string> option = ssmProvider.QueryUnAvailableModules(productName);

            return option;
        }


        #endregion



        #region 私有方法

        /// <summary>
        /// 从服务器获取配置
        /// </summary>
        /// <returns></returns>
        private string GetOptionFromServer()
        {
            // Do_Get also caches the response body, so later calls within session_timeout seconds
            // read the cache instead of sending a request.
            string result = string.Empty;

            // The path is appended to serviceUrl by plain concatenation; no slash is added or
            // trimmed.
            string url = serviceUrl + "/authorization/get-authorization-by-hospital-no";
            result = Do_Get(url);

            return result;
        }


        /// <summary>
        /// 上传产品名称到服务器
        /// </summary>
        /// <returns></returns>
        private string UploadProductNameToService(List<string> productNames)
        {
            // The response is returned, but VerifyServiceOptions ignores it. A failed request
            // gives "".
            string result = string.Empty;

            if (productNames != null)
            {
                // The list of product names is serialized as a JSON array of strings.
                string jsonResult = ToJson(productNames);

                string url = serviceUrl + "/model/upload";
                result = Do_Post(url, jsonResult);
            }

            return result;
        }


        /// <summary>
        /// 上传终端授权配置到服务器
        /// </summary>
        /// <returns></returns>
        private string UploadClientOptionsToService(List<VerifyServiceOptionsInputParam> clientOptions)
        {
            // As with the product upload, the response string is not used by the caller.
            string result = string.Empty;

            if (clientOptions != null)
            {
                //上传配置
                var requestOptions = clientOptions.ConvertAll(t => new { t.TerminalMac, t.TerminalNo, t.ProductName, t.Version });
                string jsonResult = MelvoBexJsonHelper.Serialize(requestOptions);

                string url = serviceUrl + "/terminal/upload";
                result = Do_Post(url, jsonResult);
            }

            return result;
        }


        /// <summary>
        /// 使用Get方式获取服务器端配置
        /// </summary>
        /// <param name="url">url地址</param>
        /// <returns></returns>
        private string Do_Get(string url)
        {
            // Returns "" when the request raises a WebException. Other exceptions propagate to the
            // caller, and the lock statement releases lockObj as they pass.
            string result = string.Empty;

            using (WebClientEx wc = new WebClientEx())
            {
                try
                {
                    ///使用代理
                    WebProxy webProxy = ServiceConfigHelper.WebProxy;
                    if (webProxy != null)
                    {
                        wc.Proxy = webProxy;
                    }

                    // The hospital appId from the config file is sent as a header on both GET and
                    // POST; the server's reply depends on it.
                    wc.Headers.Add("Hospital-Key", appId);
                    wc.Headers.Add("Content-Type", "application/json; charset=utf-8");
                    wc.Encoding = Encoding.UTF8;
                    wc.Timeout = send_data_timeout;

                    // The raw bytes are decoded explicitly as UTF-8 on the next line, so
                    // wc.Encoding plays no part in reading this response.
                    byte[] responseData = wc.DownloadData(new System.Uri(url));
                    result = System.Text.Encoding.UTF8.GetString(responseData);

                    // Only a response received without a WebException reaches this line, and its
                    // body is cached whatever it contains. On failure nothing is cached, so the
                    // next call retries the request.
                    SetCacheServiceOption(appId, result);
                }
                catch (WebException)
                {
                }
            }

            return result;
        }


        /// <summary>
        /// 使用post方式发送请求到服务器
        /// </summary>
        /// <param name="url">url地址</param>
        /// <param name="jsonData">请求参数json字符串</param>
        /// <returns>返回请求结果</returns>
        private string Do_Post(string url, string jsonData)
        {
            // Failure handling matches Do_Get: a WebException gives "", other exceptions
            // propagate. Nothing is cached here.
            string result = string.Empty;

            using (WebClientEx wc = new WebClientEx())
            {
                try
                {
                    ///使用代理
                    WebProxy webProxy = ServiceConfigHelper.WebProxy;
                    if (webProxy != null)
                    {
                        wc.Proxy = webProxy;
                    }

                    wc.Headers.Add("Hospital-Key", appId);
                    wc.Headers.Add("Content-Type", "application/json; charset=utf-8");
                    wc.Encoding = Encoding.UTF8;
                    wc.Timeout = send_data_timeout;

                    // The JSON body and the headers set above go out in one request, and the
                    // response text is returned as received.
                    result = wc.UploadString(new System.Uri(url), "POST", jsonData);
                }
                catch (WebException)
                {
                }
            }

            return result;
        }

        #endregion

        #region 内部方法

        /// <summary>
        /// 检测配置文件内容
        /// </summary>
        /// <returns></returns>
        private bool CheckAppConfigFileAndContent()
        {
            // Returns true when appId and serviceUrl are both non-blank after the read. This holds
            // even when the file is missing or fails to parse, if an earlier call on this instance
            // already filled those fields.
            bool result = false;

            string configFile = ServiceConfigHelper.AppConfigConfigFile;
            // The file name is resolved against the application base directory, not the process
            // working directory.
            string lpCfgFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configFile);

            try
            {
                //检测配置文件是否存在，并且读取其中的内容，将文件中的结果配置到公开变量
                if (File.Exists(lpCfgFile))
                {
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    doc.Load(lpCfgFile);
                    // Only direct children of the root element are read. Unknown elements are
                    // ignored, and a repeated element overwrites the earlier value, so the last
                    // one wins.
                    System.Xml.XmlNodeList nodeList = doc.DocumentElement.ChildNodes;
                    foreach (System.Xml.XmlNode node in nodeList)
                    {
                        // Names are lowered before matching, so "AppId", "APPID" and "appid" all
                        // set appId.
                        switch (node.Name.ToLower())
                        {
                            case "appid":
                                appId = node.InnerText;
                                break;
                            case "serviceurl":
                                serviceUrl = node.InnerText;
                                break;
                            // The value is in seconds. For example, 30 gives 30000 ms; a
                            // non-numeric, zero or negative value leaves the previous delay, which
                            // starts at 600000 ms.
                            case "syncprocdelaysecond":
                                int syncProcDelaySecond = 0;
                                int.TryParse(node.InnerText, out syncProcDelaySecond);
                                if (syncProcDelaySecond > 0)
                                {
                                    desktopConfigSyncProcDelayMilliSecond = syncProcDelaySecond * 1000;
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
                else
                {
                    // A missing file is logged only; the finally block below still decides the
                    // result from the current field values.
                    RaltariaLogger.Error("配置文件未找到：" + lpCfgFile);
                }
            }
            catch (Exception ex)
            {
                // Any load or parse error is logged. The finally block still decides from
                // whatever the fields currently hold.
                RaltariaLogger.Error("配置文件读取失败：" + lpCfgFile + " " + ex.Message);
            }
            finally
            {
                // Whitespace-only values count as missing, which stops a blank appId from
                // producing shared keys such as "CACHE_CLIENT_OPTIONS_".
                if (!string.IsNullOrWhiteSpace(appId) && !string.IsNullOrWhiteSpace(serviceUrl))
                {
                    if (appId.Length > 0 && serviceUrl.Length > 0)
                    {
                        result = true;
                    }
                }
                else
                {
                    RaltariaLogger.Error("配置文件中参数未配置：" + configFile);
                }
            }

            return result;
        }


        /// <summary>
        /// 设置桌面配置缓存
        /// </summary>
        /// <param name="key">商户号（医院编码）</param>
        /// <param name="obj"></param>
        /// <returns></returns>
        private void SetCacheTerminalDesktopConfigCount(string key, object obj)
        {
            // The key is the prefix followed directly by the appId. For example, appId "H01" gives
            // "CACHE_CLIENT_DESKTOP_CONFIG_COUNTH01".
            string CACHE_KEY = "CACHE_CLIENT_DESKTOP_CONFIG_COUNT" + key;
            SetCacheData(CACHE_KEY, obj);
        }

        /// <summary>
        /// 获取桌面配置缓存
        /// </summary>
        /// <param name="key">商户号（医院编码）</param>
        /// <returns></returns>
        private object GetCacheTerminalDesktopConfigCount(string key)
        {
            string CACHE_KEY = "CACHE_CLIENT_DESKTOP_CONFIG_COUNT" + key;
            return GetCacheData(CACHE_KEY);
        }

        /// <summary>
        /// 设置桌面配置缓存
        /// </summary>
        /// <param name="key">商户号（医院编码）</param>
        /// <param name="obj"></param>
        /// <returns></returns>
        private void SetCacheTerminalDesktopConfig(string key, object obj)
        {
            // Stored without expiry, so queued desktop configs stay until they are overwritten.
            string CACHE_KEY = "CACHE_CLIENT_DESKTOP_CONFIG_" + key;
            SetCacheData(CACHE_KEY, obj);
        }

        /// <summary>
        /// 获取桌面配置缓存
        /// </summary>
        /// <param name="key">商户号（医院编码）</param>
        /// <returns></returns>
        private object GetCacheTerminalDesktopConfig(string key)
        {
            string CACHE_KEY = "CACHE_CLIENT_DESKTOP_CONFIG_" + key;
            return GetCacheData(CACHE_KEY);
        }


        /// <summary>
        /// 设置终端授权配置缓存
        /// </summary>
        /// <param name="key">商户号（医院编码）</param>
        /// <param name="obj"></param>
        /// <returns></returns>
        private void SetCacheClientOption(string key, object obj)
        {
            // Stored without expiry; ClearClientOptions empties it once the queued terminals have
            // been posted.
            string CACHE_KEY = "CACHE_CLIENT_OPTIONS_" + key;
            SetCacheData(CACHE_KEY, obj);
        }

        /// <summary>
        /// 获取终端授权配置缓存
        /// </summary>
        /// <param name="key">商户号（医院编码）</param>
        /// <returns></returns>
        private object GetCacheClientOption(string key)
        {
            string CACHE_KEY = "CACHE_CLIENT_OPTIONS_" + key;
            return GetCacheData(CACHE_KEY);
        }


        /// <summary>
        /// 设置服务器配置缓存
        /// </summary>
        /// <param name="key">商户号（医院编码）</param>
        /// <param name="obj"></param>
        /// <returns></returns>
        private void SetCacheServiceOption(string key, object obj)
        {
            // Only the server licence JSON is stored with an expiry: session_timeout seconds, 10
            // by default. Every other entry uses the overload that never expires.
            string CACHE_KEY = "CACHE_SERVICEOPTIONS_" + key;
            SetCacheData(CACHE_KEY, obj, session_timeout);
        }

        /// <summary>
        /// 获取服务器配置缓存
        /// </summary>
        /// <param name="key">商户号（医院编码）</param>
        /// <returns></returns>
        private object GetCacheServiceOption(string key)
        {
            string CACHE_KEY = "CACHE_SERVICEOPTIONS_" + key;
            return GetCacheData(CACHE_KEY);
        }



        /// <summary>
        /// 设置缓存数据
        /// </summary>
        /// <param name="cache_key">缓存key</param>
        /// <param name="obj">缓存内容</param>
        /// <param name="timeoutSecond">超时时长（秒）</param>
        /// <returns></returns>
        private void SetCacheData(string cache_key, object obj, int timeoutSecond)
        {
            // Removing first restarts the expiry from now. For example, a value stored at 12:00:00
            // with timeoutSecond 10 expires at 12:00:10 local time.
            RunTimeCacheHelp.removeCache(cache_key);
            DateTime expTime = DateTime.Now.AddSeconds(timeoutSecond);
            RunTimeCacheHelp.insertCache(cache_key, obj, expTime);
        }

        /// <summary>
        /// 设置缓存数据（不超时）
        /// </summary>
        /// <param name="cache_key">缓存key</param>
        /// <param name="obj">缓存内容</param>
        /// <returns></returns>
        private void SetCacheData(string cache_key, object obj)
        {
            RunTimeCacheHelp.removeCache(cache_key);
            // The old entry is removed before the insert. That removal is what drops the list when
            // ClearClientOptions passes null.
            RunTimeCacheHelp.insertCache(cache_key, obj);
        }

        /// <summary>
        /// 获取缓存数据
        /// </summary>
        /// <param name="cache_key">缓存key</param>
        /// <returns></returns>
        private object GetCacheData(string cache_key)
        {
            return RunTimeCacheHelp.getCache(cache_key);
        }


        /// <summary>
        /// 将json转换为配置对象
        /// </summary>
        /// <param name="options">json内容</param>
        /// <returns></returns>
        private List<VerifyServiceOptionsContentItem> ConvertToOption(object options)
        {
            // Null is returned when the input is null, is not a string, or is empty or whitespace,
            // so an empty response from a failed GET means no options.
            List<VerifyServiceOptionsContentItem> result = null;

            if (options != null)
            {
                string jsonContent = options as string;
                if (!string.IsNullOrWhiteSpace(jsonContent))
                {
                    result = MelvoBexJsonHelper.Convert<List<VerifyServiceOptionsContentItem>>(jsonContent, null);
                }
            }

            return result;
        }


        /// <summary>
        /// 获取终端配置
        /// </summary>
        /// <param name="terminalMac">终端mac</param>
        /// <param name="product">产品名称</param>
        /// <param name="options">服务器配置</param>
        /// <returns></returns>
        private string FindTerminalOption(string terminalMac, string product, List<VerifyServiceOptionsContentItem> options)
        {
            // Returns "" when options is null or empty, or when no entry matches.
            string result = string.Empty;

            if (options != null && options.Count > 0)
            {
                //判断在返回结果集合中是有此终端配置，如果存在则直接返回
                int count = options.Where(t => product == t.model).Count();

                //找通配符已应对指定终端编码，但是没有配置医院接口编码的问题
                int count_xing = options.Where(t => "*" == t.model).Count();

                // An exact product match beats the "*" entry, and with duplicates the first entry
                // in the list wins. Example: for [{model "*", config A}, {model "P1", config B}],
                // "P1" gives B, "P2" gives A, and without the "*" entry "P2" gives "".
                if (count > 0)
                {
                    VerifyServiceOptionsContentItem option = options.Find(t => product == t.model);
                    result = option.config;
                }
                else if (count_xing > 0)
                {
                    VerifyServiceOptionsContentItem option = options.Find(t => "*" == t.model);
                    result = option.config;
                }
            }

            return result;
        }


        /// <summary>
        /// 查找如果终端配置到服务器上
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        private List<string> FindUploadProducts(List<VerifyServiceOptionsContentItem> options)
        {
            // Null means no terminal is queued, so the caller skips the product upload.
            List<string> result = null;
            List<string> options_productNames = null;

            if (options != null && options.Count > 0)
            {
                // Null when the server listed no entries, which sends every queued product name
                // below.
                options_productNames = options.Select(t => t.model).ToList();
            }

            // The queue is only read here, not emptied; VerifyServiceOptions reads it again
            // afterwards for the terminal upload.
            List<VerifyServiceOptionsInputParam> input = DequeueClientOptions();

            //从缓存中获取没有上传到终端配置的终端
            if (input != null && input.Count > 0)
            {
                // Product names are sorted and deduplicated. Example: queued ["B","A","B"] gives
                // ["A","B"].
                List<string> clientOptions_productNames = input.OrderBy(t => t.ProductName).Select(t => t.ProductName).Distinct().ToList();
                ////如果缓存中没有终端授权产品名称，则不上传，或者排除上传服务配置文件中已经配置的产品代码
                ///上传缓存1-服务2
                if (options_productNames != null && options_productNames.Count > 0)
                {
                    // Except removes names the server already has and also deduplicates. Example:
                    // queued ["A","B"] with server models ["A","C"] gives ["B"].
                    List<string> uploadProducts = clientOptions_productNames.Except(options_productNames).ToList();
                    result = uploadProducts;
                }
                else
                {
                    result = clientOptions_productNames;
                }

            }

            return result;
        }


        /// <summary>
        /// 将桌面配置缓存入库
        /// </summary>
        /// <returns></returns>
        private int SyncDesktopConfigToDatabase()
        {
            ///获取所有桌面配置
            List<UploadTerminalDesktopConfigInputParam> desktopConfigs = DequeueTerminalDesktopConfig();

            // The cached list is read but not removed, so each later sync writes all products
            // cached so far again.
            if (desktopConfigs != null)
            {
                SSMProvider ssmProvider = new SSMProvider();

                foreach (UploadTerminalDesktopConfigInputParam t in desktopConfigs)
                {
                    // One update per cached product. An exception partway through leaves the
                    // earlier products written and the rest for the next sync.
                    ssmProvider.UpdateTerminalModules(t.ProductName, t.DesktopModels);
                }
            }


            // The return value is always 0, and the sync thread ignores it.
            return 0;
        }


        /// <summary>
        /// 终端授权入队列
        /// </summary>
        private void EnqueueClientOptions(VerifyServiceOptionsInputParam input)
        {
            // Deduplication is by TerminalMac only. A second request from the same MAC for another
            // product is not queued.
            object options = GetCacheClientOption(appId);

            if (options == null)
            {
                List<VerifyServiceOptionsInputParam> option = new List<VerifyServiceOptionsInputParam>();
                option.Add(input);

                SetCacheClientOption(appId, option);
            }
            else
            {
                // A cached value of another type makes options2 null, and writing it back below
                // clears the entry.
                List<VerifyServiceOptionsInputParam> options2 = options as List<VerifyServiceOptionsInputParam>;
                if (options2 != null)
                {
                    //防止重复加入，为了避免先加上重复，首先做去重处理
                    int count = options2.Where(t => t.TerminalMac == input.TerminalMac).Count();
                    if (count == 0)
                    {
                        options2.Add(input);
                    }
                }

                // The same list is written back without expiry, so queued terminals stay until
                // ClearClientOptions runs.
                SetCacheClientOption(appId, options2);
            }
        }

        /// <summary>
        /// 终端授权出队列
        /// </summary>
        private List<VerifyServiceOptionsInputParam> DequeueClientOptions()
        {
            // Despite the name, this only reads the queue; entries are removed solely by
            // ClearClientOptions.
            List<VerifyServiceOptionsInputParam> result = null;
            object options = GetCacheClientOption(appId);

            if (options != null)
            {
                result = options as List<VerifyServiceOptionsInputParam>;
            }

            return result;
        }


        /// <summary>
        /// 终端桌面配置缓存入队
        /// </summary>
        private void EnqueueTerminalDesktopConfig(UploadTerminalDesktopConfigInputParam input)
        {
            // Keeps one entry per product name and merges module names into it, so repeated
            // uploads from many terminals do not grow the list with copies.
            object options = GetCacheTerminalDesktopConfig(appId);

            if (options == null)
            {
                List<UploadTerminalDesktopConfigInputParam> desktopConfigs = new List<UploadTerminalDesktopConfigInputParam>();
                desktopConfigs.Add(input);

                SetCacheTerminalDesktopConfig(appId, desktopConfigs);
            }
            else
            {
                // A cached value of another type becomes null here and is written back as null.
                List<UploadTerminalDesktopConfigInputParam> options2 = options as List<UploadTerminalDesktopConfigInputParam>;
                if (options2 != null)
                {
                    //防止重复加入，为了避免先加上重复，首先做去重处理
                    int count = options2.Where(t => t.ProductName == input.ProductName).Count();
                    // A new product name is added as its own entry, using the input object itself.
                    if (count == 0)
                    {
                        options2.Add(input);
                    }
                    else
                    {
                        //双重判断
                        foreach (string findModel in input.DesktopModels)
                        {
                            //存在标记
                            bool exist = false;

                            //产品
                            IEnumerable<UploadTerminalDesktopConfigInputParam> vDesktopConfigs = options2.Where(t => t.ProductName == input.ProductName);
                            // Module names are searched across every cached entry for the product,
                            // and the break stops at the first hit.
                            foreach (UploadTerminalDesktopConfigInputParam findDesktopConfig in vDesktopConfigs)
                            {
                                if (!exist)
                                {
                                    if (findDesktopConfig.DesktopModels != null)
                                    {
                                        // Module names are compared case-sensitively with ==.
                                        int count2 = findDesktopConfig.DesktopModels.Where(t => t == findModel).Count();
                                        if (count2 > 0)
                                        {
                                            exist = true;
                                            break;
                                        }
                                    }
                                }
                            }

                            // Merging only adds names and never removes any. Example: cached P1
                            // [m1,m2] plus an upload of P1 [m2,m3] gives P1 [m1,m2,m3].
                            if (!exist)
                            {
                                //不存在则添加，
                                UploadTerminalDesktopConfigInputParam desktopConfig = options2.Where(t => t.ProductName == input.ProductName).First();
                                if (desktopConfig.DesktopModels == null)
                                {
                                    desktopConfig.DesktopModels = new List<string>();
                                }
                                // This changes the cached list in place, and the write below
                                // stores the same list again.
                                desktopConfig.DesktopModels.Add(findModel);
                            }
                        }
                    }
                }

                //处理完毕，调整缓存
                SetCacheTerminalDesktopConfig(appId, options2);
            }
        }

        /// <summary>
        /// 终端桌面配置出队列
        /// </summary>
        private List<UploadTerminalDesktopConfigInputParam> DequeueTerminalDesktopConfig()
        {
            List<UploadTerminalDesktopConfigInputParam> result = null;
            object options = GetCacheTerminalDesktopConfig(appId);

            if (options != null)
            {
                result = options as List<UploadTerminalDesktopConfigInputParam>;
            }

            return result;
        }


        /// <summary>
        /// 清楚终端授权缓存
        /// </summary>
        private void ClearClientOptions()
        {
            // Writing null relies on the remove-then-insert in SetCacheData, so the next enqueue
            // starts a new list.
            SetCacheClientOption(appId, null);
        }



        /// <summary>
        /// 桌面配置计数入队列
        /// </summary>
        private void EnqueueTerminalDesktopConfigCount()
        {
            // Increments the stored counter; a missing entry starts it at 1. Example: a stored 1
            // becomes 2.
            object options = GetCacheTerminalDesktopConfigCount(appId);

            if (options == null)
            {
                SetCacheTerminalDesktopConfigCount(appId, 1);
            }
            else
            {
                // The stored value is parsed from its string form, so a boxed int 1 reads back as
                // 1.
                int count = int.Parse(options.ToString());
                count++;
                SetCacheTerminalDesktopConfigCount(appId, count);
            }
        }

        /// <summary>
        /// 检查是否可以清除桌面配置任务
        /// </summary>
        private int DequeueTerminalDesktopConfigCount()
        {
            // Only reads the counter; a missing entry gives 0, which lets
            // UploadTerminalDesktopConfig start a new sync.
            int result = 0;
            object options = GetCacheTerminalDesktopConfigCount(appId);

            if (options != null)
            {
                result = int.Parse(options.ToString());
            }

            return result;
        }


        #endregion
    }
}
