/*
 * Loads a configuration section listing classes and their views, each with a cached flag, into a
 * ClassCacheConfig lookup. Create starts from a copy of the parent section's configuration when
 * one exists, so a child configuration file adds or replaces classes by name. Classes default to
 * cached and views to not cached. A Class or View element without a name attribute stops loading
 * with a ConfigurationErrorsException.
 */
using System;
using System.Xml;
using System.Collections;
using System.Configuration;

namespace Torretra.MWS.Server.Data
{
    #region ClassCacheConfigHandler
    public class ClassCacheConfigHandler : IConfigurationSectionHandler
    {
        #region IConfigurationHandler Members
        public ClassCacheConfigHandler()
        {
        }

        /// <summary>
        /// Views are optional. A cached attribute goes through Boolean.Parse, so any value other
        /// than true or false throws a FormatException.
        /// </summary>
        private void AddViews(CachedClass cc, XmlNode cls_node)
        {
            XmlNode viewsNode = cls_node.SelectSingleNode("Views");
            if (viewsNode != null)
            {
                XmlNodeList view_nodes = viewsNode.SelectNodes("View");
                if (view_nodes != null)
                {
                    bool cached = false;
                    foreach (XmlElement view_node in view_nodes)
                    {
                        cached = false;
                        XmlAttribute cachedAttr = view_node.Attributes["cached"];
                        if (cachedAttr != null)
                            cached = Boolean.Parse(cachedAttr.Value);
                        XmlAttribute nameAttr = view_node.Attributes["name"];
                        if (nameAttr == null)
                            throw new ConfigurationErrorsException("Attribute required: name", view_node);
                        cc[nameAttr.Value] = cached;
                    }
                }
            }
        }

        public object Create(object parent, object configContext, XmlNode section)
        {
            ClassCacheConfig cfg = parent as ClassCacheConfig;
            // Hashtable.Clone is a shallow copy, so parent and child share CachedClass instances.
            // Create only stores new instances, which leaves the parent's entries untouched.
            ClassCacheConfig new_config = (cfg == null) ? new ClassCacheConfig() : cfg.Clone();
            XmlNode clsNode = section.SelectSingleNode("Classes");
            if (clsNode != null)
            {
                XmlNodeList cls_nodes = clsNode.SelectNodes("Class");
                if (cls_nodes != null)
                {
                    bool cached;
                    foreach (XmlElement cls_node in cls_nodes)
                    {
                        // A class without a cached attribute is cached.
                        cached = true;
                        XmlAttribute cachedAttr = cls_node.Attributes["cached"];
                        if (cachedAttr != null)
                            cached = Boolean.Parse(cachedAttr.Value);
                        XmlAttribute nameAttr = cls_node.Attributes["name"];
                        if (nameAttr == null)
                            throw new ConfigurationErrorsException("Attribute required: name", cls_node);
                        CachedClass cc = new CachedClass(nameAttr.Value, cached);
                        AddViews(cc, cls_node);
                        // A later Class element with the same name replaces the earlier one.
                        new_config[cc.Name] = cc;
                    }
                }
            }
            return new_config;
        }
        #endregion
    }
    #endregion

    public class ClassCacheConfig : ICloneable
    {
        private Hashtable _classes = new Hashtable(10);

        public ClassCacheConfig() {  }

        /// <summary>
        /// Reading an unknown class name is not an error. The getter creates, stores and returns a
        /// cached entry with no views, so lookups can grow the table.
        /// </summary>
        public CachedClass this[string class_name]
        {
            get
            {
                if (_classes.Contains(class_name))
                    return (CachedClass)_classes[class_name];
                CachedClass cc = new CachedClass(class_name, true);
                _classes.Add(class_name, cc);
                return cc;
            }
            set
            {
                if (_classes.Contains(class_name))
                    _classes[class_name] = value;
                else
                    _classes.Add(class_name, value);
            }
        }

        public virtual ClassCacheConfig Clone()
        {
            return new ClassCacheConfig()
            {
                _classes = (Hashtable)this._classes.Clone()
            };
        }

        #region ICloneable Members

        object ICloneable.Clone()
        {
            return Clone();
        }

        #endregion
    }

    public class CachedClass
    {
        private string _name;
        private bool _cached;
        private Hashtable _views = new Hashtable(10);

        public CachedClass(string name, bool cached)
        {
            _name = name;
            _cached = cached;
        }

        public string Name { get { return _name; } }

        public bool Cached { get { return _cached; } }

        /// <summary>
        /// Returns true only for a view stored as true; an unknown view reads as not cached.
        /// </summary>
        public bool this[string view_name]
        {
            get 
            {
                return (_views.Contains(view_name) && (bool)_views[view_name]);
            }
            set
            {
                if (_views.Contains(view_name))
                    _views[view_name] = value;
                else
                    _views.Add(view_name, value);
            }

        }

    }

}
