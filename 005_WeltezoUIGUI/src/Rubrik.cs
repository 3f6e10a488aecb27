/*
 * Holds one navigable section of the interface: its texts, icon path, view template, content lists
 * and nested sub-sections. Every field starts null and is only set through its property, so
 * callers must assign lists before using them. addChildren merges the sub-sections and display
 * items into one Object list, so a single collection can hold both kinds, with the sub-sections
 * first.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Weltezo.UI.GUI
{
    public class Rubrik
    {
        private String                              controlPage;
        private List<DisplayMemberItem>             mainViewContent;
        private List<DisplayMemberItem>             detailViewContent;
        private String                              iconFilePath;
        private String                              name;
        private string                              caption;
        private string                              description;
        private PaneTemplate                        template;
        private List<Rubrik>                        subRubrikList;
        private List<DisplayMemberItem>             displayItemList;
        private List<DisplayMemberItem>             contextSensitiveControlList;
        /// <summary>
        /// Filled by addChildren or by the setter; it does not follow later changes to
        /// SubRubrikList or DisplayItemList, so call addChildren again after changing them.
        /// </summary>
        private List<Object>                        children;        

        public string ControlPage
        {
            get { return controlPage; }
            set { controlPage = value; }
        }
       public List<DisplayMemberItem> MainViewContent
        {
            get { return mainViewContent; }
            set { mainViewContent = value; }
        }
       public List<DisplayMemberItem> DetailViewContent
        {
            get { return detailViewContent; }
            set { detailViewContent = value; }
        }
       public string IconFilePath
        {
            get { return iconFilePath; }
            set { iconFilePath = value; }
        }
       public string Name
        {
            get{return name;}
            set{name = value;}
        }
       public string Caption
        {
            get { return caption; }
            set { caption = value; }
        }
       public string Description
        {
            get { return description; }
            set { description = value; }
        }
       public PaneTemplate AssociatedViewTemplate
        {
            get { return template; }
            set { template = value; }
        }
       public List<Rubrik> SubRubrikList
        {
            get { return subRubrikList; }
            set { subRubrikList = value; }
        }
       public List<DisplayMemberItem> DisplayItemList
        {
            get { return displayItemList; }
            set { displayItemList = value; }
        }
       public List<DisplayMemberItem> ContextSensitiveControlList
        {
            get { return contextSensitiveControlList;}
            set{contextSensitiveControlList = value;}
        }
       public List<Object> Children
        {
            get { return children; }
            set { children = value; }
        }
       /// <summary>
       /// Rebuilds Children from scratch. An existing list is cleared in place, so any holder of
       /// that same list reference sees the new content, and a null list is replaced by a new one.
       /// Sub-sections are added first and then display items, each in list order, and a null
       /// source list is skipped. For example, two sub-rubriks and three items give five children,
       /// with the rubriks at index 0 and 1.
       /// </summary>
       public void addChildren()
       {
           if (children != null)
           {
               children.Clear();
           }
           else
           {
               children = new List<Object>();
           }
           if(subRubrikList != null)
           {
               foreach (Rubrik rub in subRubrikList)
               {
                   // Only references are added, so Children and SubRubrikList share the same
                   // Rubrik objects.
                   children.Add(rub); 
               }
               
           }
           if (displayItemList != null)
           {
               foreach (DisplayMemberItem dm in displayItemList)
               {
                   children.Add(dm);
               }
           }
       }
    }

}
