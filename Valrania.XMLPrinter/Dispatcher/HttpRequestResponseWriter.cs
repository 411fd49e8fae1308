/*
 * Streams an HTTP response, either wrapped in the HTML page template or, for ajax, as bare
 * fragments. The templated constructor immediately writes everything before {content}, filling in
 * the title and the assembly version. Callers then call Write, and CloseWriter emits the rest of
 * the template. Every piece passes through ReplaceHtml, which swaps {dict:key} tokens for
 * Dict.Singleton lookups.
 */
using System;
using System.Collections.Generic;
using Valrania.XMLPrinter.Lib;
using System.Reflection;
using Valrania.XMLPrinter.Properties;

namespace Valrania.XMLPrinter.Dispatcher {
    class HttpRequestResponseWriter {
        private HttpReqResp reqResp;
        private String template;
        bool ajaxResponse;
        internal HttpRequestResponseWriter(HttpReqResp reqResp, String title) {
            ajaxResponse = false;
            this.reqResp = reqResp;
            template = Resources.xmlprinter_html;
            reqResp.Write(
                ReplaceHtml(template.Substring(0, template.IndexOf("{content}")).Replace("{title}", title).Replace
                    ("{version}", Assembly.GetExecutingAssembly().GetName().Version.ToString()))
                );
        }
        /// <summary>
        /// Ajax mode has no template, so both CloseWriter overloads write nothing.
        /// </summary>
        internal HttpRequestResponseWriter(HttpReqResp reqResp) {
            ajaxResponse = true;
            this.reqResp = reqResp;
            template = String.Empty;
        }
        internal void Write(string html) {
            reqResp.Write(ReplaceHtml(html));
        }
        /// <summary>
        /// Keys are replaced literally in dictionary order, so a value that contains a later key is
        /// replaced again.
        /// </summary>
        internal void WriteTemplate(string template, Dictionary<string, string> hashMap) {
            foreach (String k in hashMap.Keys) {
                if (template.IndexOf(k) != -1) {
                    template = template.Replace(k, hashMap[k]);
                }
            }
            Write(template);
        }
        internal void CloseWriter() {
            if (!ajaxResponse) {
                // Adding 9 skips the nine characters of "{content}", so output resumes right after
                // the placeholder.
                Write(template.Substring(template.IndexOf("{content}") + 9));
            }
        }
        /// <summary>
        /// The header is set only for templated responses, after the closing markup has been
        /// written.
        /// </summary>
        internal void CloseWriter(String headerName, String headerValue) {
            if (!ajaxResponse) {
                CloseWriter();
                reqResp.SetHeader(headerName, headerValue);
            }
        }
        private String ReplaceHtml(String content) {
            System.Text.RegularExpressions.Regex dictToken = new System.Text.RegularExpressions.Regex(@"\{dict:([A-Za-z0-9_]+)\}");
            foreach (System.Text.RegularExpressions.Match m in dictToken.Matches(content)) {
                // Replace swaps every occurrence at once, so later matches of the same token find
                // nothing left to change.
                content = content.Replace(m.Groups[0].Value, Dict.Singleton[m.Groups[1].Value]);
            }
            return content;
        }
    }
}
