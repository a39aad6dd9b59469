using System;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;

namespace App {
    public class XmlTableLoader {
        public DataTable Table;
        private XDocument document;
        private XElement historyElement;
        private string fileName = StringTable.GetString(2994);
        public XmlTableLoader() {
        }
        /// <summary>
        /// Rebuilds the table from the file; on any failure it writes a log line, then hands the
        /// error on.
        /// </summary>
        public void Load() {
            try {
                string path = SingletonHolder130.Invoke(App2.StartupPath, fileName);
                // Whitespace is preserved so a later save keeps the file's layout.
                document = SingletonHolder1052.Invoke(path, LoadOptions.PreserveWhitespace);
                IEnumerable<XElement> candidates = DocumentElementsGetter.Call(document, SingletonHolder11.Invoke(StringTable.GetString(3015))).Elements(SingletonHolder11.Invoke(StringTable.GetString(3042)));
                // First throws when no element matches, which lands in the catch below.
                historyElement = candidates.Where(candidate => InstanceHolder0152.Invoke(SingletonHolder138.Invoke(SingletonHolder048.Call(candidate, SingletonHolder11.Invoke(StringTable.GetString(3057)))), StringTable.GetString(3066))).First();
                Table = ToDataTable(historyElement);
            } catch (Exception error) {
                // The log write has its own guard so a failure there cannot hide the original
                // error.
                try {
                    InstanceHolder0142.Invoke(SingletonHolder130.Invoke(InstanceHolder082.Invoke(), StringTable.GetString(13986)), SingletonHolder005.Invoke(fileName, StringTable.GetString(14007), ExceptionMessageGetter.Call(error)));
                } catch (Exception) {
                }
                SingletonHolder104.Invoke(error);
            }
        }
        /// <summary>
        /// Clears the history element and rebuilds it from the table rows, then writes the whole
        /// document back to the same file.
        /// </summary>
        public void Save() {
            try {
                // The old entries are removed first; without this every save would append
                // duplicates.
                InstanceHolder0392.Call(historyElement);
                string path;
                // Each row becomes one entry, and the order of the child elements is fixed in the
                // written file.
                for (int row = 0; row < SingletonHolder056.Call(SingletonHolder021.Call(Table)); row++) {
                    XElement entry = IconLibrary.Invoke(SingletonHolder11.Invoke(StringTable.GetString(14010)), null);
                    UploadChannel.Call(entry, new object[] {
                        ElementFactory.Invoke(SingletonHolder11.Invoke(StringTable.GetString(3514)), InstanceHolder031.Call(ColumnReader.Call(SingletonHolder021.Call(Table), row), StringTable.GetString(3514))),
                        ElementFactory.Invoke(SingletonHolder11.Invoke(StringTable.GetString(3565)), InstanceHolder1002.Call(InstanceHolder083.Call(Table), StringTable.GetString(3565)) ? InstanceHolder031.Call(ColumnReader.Call(SingletonHolder021.Call(Table), row), StringTable.GetString(3565)) : ""),
                        ElementFactory.Invoke(SingletonHolder11.Invoke(StringTable.GetString(3588)), InstanceHolder1002.Call(InstanceHolder083.Call(Table), StringTable.GetString(3588)) ? InstanceHolder031.Call(ColumnReader.Call(SingletonHolder021.Call(Table), row), StringTable.GetString(3588)) : StringTable.GetString(1622)),
                        ElementFactory.Invoke(SingletonHolder11.Invoke(StringTable.GetString(3279)), InstanceHolder031.Call(ColumnReader.Call(SingletonHolder021.Call(Table), row), StringTable.GetString(3279))),
                        ElementFactory.Invoke(SingletonHolder11.Invoke(StringTable.GetString(3535)), InstanceHolder031.Call(ColumnReader.Call(SingletonHolder021.Call(Table), row), StringTable.GetString(3535))),
                        ElementFactory.Invoke(SingletonHolder11.Invoke(StringTable.GetString(3548)), InstanceHolder031.Call(ColumnReader.Call(SingletonHolder021.Call(Table), row), StringTable.GetString(3548))),
                        ElementFactory.Invoke(SingletonHolder11.Invoke(StringTable.GetString(14021)), InstanceHolder031.Call(ColumnReader.Call(SingletonHolder021.Call(Table), row), StringTable.GetString(14021)))
                    });
                    InstanceHolder0382.Call(historyElement, entry);
                }
                path = SingletonHolder130.Invoke(App2.StartupPath, fileName);
                // Load must have succeeded first; with a null document or element the save fails
                // and goes to the error handler.
                SingletonHolder1002.Call(document, path);
            } catch (Exception error) {
                SingletonHolder104.Invoke(error);
            }
        }
        /// <summary>
        /// Columns come from the first child's elements, all typed as string; an empty element
        /// gives an empty table.
        /// </summary>
        public static DataTable ToDataTable(XElement element) {
            DataTable table = DispatchRelay.Invoke();
            if (WorkflowEngine.Call(element).Count() > 0) {
                XElement first = ChildElementsGetter.Call(element).Select(child => child).First();
                foreach (XElement column in ChildElementsGetter.Call(first)) {
                    ColumnAdder.Call(InstanceHolder083.Call(table), SingletonHolder049.Invoke(SingletonHolder72.Call(CanvasLayer.Call(column)), OrbitCamera.Invoke(typeof(string).TypeHandle)));
                }
                // Only records named like the first child are read, so other element kinds are
                // skipped.
                IEnumerable<XElement> records = SingletonHolder041.Call(element, SingletonHolder11.Invoke(SingletonHolder72.Call(CanvasLayer.Call(first)))).Select(record => record);
                foreach (XElement record in records) {
                    DataRow row = SingletonHolder039.Call(table);
                    foreach (XElement field in ChildElementsGetter.Call(record)) {
                        NibRegistry.Call(row, SingletonHolder72.Call(CanvasLayer.Call(field)), ElementValueGetter.Call(field));
                    }
                    InstanceHolder056.Call(SingletonHolder021.Call(table), row);
                }
            }
            return table;
        }
    }
}
