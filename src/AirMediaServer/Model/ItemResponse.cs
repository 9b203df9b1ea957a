/*
 * Response listing FileSystemItems with a title and the server's version, which can also be
 * rendered as a simple HTML page.
 */
using System;
using System.Linq;
using System.Text;
using AirMediaServer.Model;
using System.Runtime.Serialization;
using System.Reflection;

namespace AirMediaServer.Model
{
    [DataContract]
    public class ItemResponse : AirMediaServerResponse {

        [DataMember]
        public FileSystemItem[] Items { get; set; }

        [DataMember]
        public string Title { get; set; }

        /// <summary>
        /// Always read from the executing assembly as major.minor.build, for example 2.4.1; the
        /// setter discards any value given to it.
        /// </summary>
        [DataMember]
        public string Version
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            }
            set
            {
            }
        }

        /// <summary>
        /// Wraps each item's own list-item HTML in a single ul; a null Items array gives an empty
        /// list.
        /// </summary>
        internal String ToHTMLString()
        {
            var descr = new StringBuilder("<html><style>li { margin: 0 0 20px 0; }</style><body>\r\n");
            descr.AppendFormat("<ul>\r\n");
            if (Items != null)
            {
                foreach (var item in Items)
                {
                    descr.Append(item.ToHTMLString());
                }
            }
            descr.AppendFormat("\r\n</ul>\r\n");
            descr.Append("</body></html>\r\n");
            return descr.ToString();
        }
    }
}
