/*
 * Holds images downloaded from the server, keyed by server folder and file name, and asks for each
 * one again until a reply arrives. Get makes a holder on first request and queues it on one of two
 * most-recent-first stacks. CheckForWork sends from the normal stack before the low-priority one
 * while fewer than 50 requests are outstanding. Each reply frees a slot: a null reply re-queues
 * the image at normal priority, and a body is decoded into the holder's Bitmap before
 * CachedImageAvailable is raised from the thread pool. The queues and the slot counter are guarded
 * by one lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using CyleNia.ServerConnection;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Carries no image or key, so handlers call Get again to pick up whatever Bitmap has arrived.
    /// </summary>
    public delegate void CachedImageAvailable();

    /// <summary>
    /// Manage the system of loading alert icons.
    /// 
    /// Request an icon from the server (asynchronously).  Keep the result in memory.
    /// 
    /// If the request fails, we'll try again.  Send the request again and keep trying until we get a response.
    /// </summary>
    public class ImageCacheManager {
        public const string ALERTS = "/Alerts/";
        public const string FILTERS = "/Filters/";		// server calls this StateMachine
        public const string TEXTURES = "/Texture/";		// AKA interest
        public const string GIF_CHARTS = "/GifCharts/";

        /// <summary>
        /// CyleNia standard icon size.
        /// This is the size we generate with GDI.
        /// If you use W.Graphics to write a bunch of pixels, you will get something else if you're running windows 8.
        /// </summary>
        public const int ICON_HEIGHT = 20;
        /// <summary>
        /// CyleNia standard icon size.
        /// This is the size we generate with GDI.
        /// If you use W.Graphics to write a bunch of pixels, you will get something else if you're running windows 8.
        /// </summary>
        public const int ICON_WIDTH = 40;

        public const int DAILY_CHART_WIDTH = 66;
        public const int WEEKLY_CHART_WIDTH = 53;

        public event CachedImageAvailable CachedImageAvailable;

        /// <summary>
        /// The file name is the code plus ".gif", so code "AB" is fetched as "AB.gif" from
        /// "/Alerts/".
        /// </summary>
        public Bitmap GetAlert(string internalCode, bool lowPriority = false) {
            return Get(ALERTS, internalCode + ".gif", lowPriority);
        }

        public Bitmap GetFilter(string internalCode, bool lowPriority = false) {
            return Get(FILTERS, internalCode + ".gif", lowPriority);
        }

        /// <summary>
        /// Returns at once with the stored Bitmap, which is null until a download has been decoded.
        /// Images already sent or ready are not queued again. A low-priority request never adds an
        /// image already waiting on the normal stack, while a normal request moves it off the
        /// low-priority stack.
        /// </summary>
        public Bitmap Get(string location, string fileName, bool lowPriority = false, bool setTime = true) {
            ImageHolder imageHolder;
            Key key;
            key.FileName = fileName;
            key.Location = location;
            lock (_mutex) {
                if (!_all.TryGetValue(key, out imageHolder)) {
                    imageHolder = new ImageHolder(this, location, fileName);
                    _all.Add(key, imageHolder);
                }
                if (imageHolder.Status == Status.New || imageHolder.Status == Status.LocalQueue) {
                    imageHolder.Status = Status.LocalQueue;
                    if (lowPriority) {
                        if (!_normal.Contains(imageHolder)) {
                            _lowPriority.Push(imageHolder);
                        }
                    } else {
                        _normal.Push(imageHolder);
                        _lowPriority.Remove(imageHolder);
                    }
                    CheckForWork();
                }
            }
            // Read outside the lock, so a caller may see null and then get the image on a later
            // call after the event fires.
            return imageHolder.Bitmap;
        }

        private UniqueStack<ImageHolder> _normal = new UniqueStack<ImageHolder>();
        private UniqueStack<ImageHolder> _lowPriority = new UniqueStack<ImageHolder>();
        private Dictionary<Key, ImageHolder> _all = new Dictionary<Key, ImageHolder>();
        /// <summary>
        /// Incremented in Response and decremented in SendNow; the loop in CheckForWork stops
        /// sending when it reaches zero.
        /// </summary>
        private int _requestsAvailable = MAX_REQUESTS;

        private const int MAX_REQUESTS = 50;

        private readonly SendManager _sendManager;

        internal ImageCacheManager(SendManager sendManager) {
            _sendManager = sendManager;
        }

        /// <summary>
        /// Pushing an item that is already present moves it to the top instead of adding a copy, so
        /// the most recently requested image is sent first. The dictionary lets Contains and Remove
        /// find a node without walking the list. Pop on an empty stack returns default, which is
        /// null for holders.
        /// </summary>
        private class UniqueStack<T> {
            private LinkedList<T> _asStack = new LinkedList<T>();
            private Dictionary<T, LinkedListNode<T>> _asMap = new Dictionary<T, LinkedListNode<T>>();

            public bool Contains(T item) {
                return _asMap.ContainsKey(item);
            }

            public void Remove(T item) {
                LinkedListNode<T> linkedListNode;
                if (_asMap.TryGetValue(item, out linkedListNode)) {
                    _asMap.Remove(item);
                    _asStack.Remove(linkedListNode);
                }
            }

            public bool Empty() {
                return _asMap.Count == 0;
            }

            public T Pop() {
                if (Empty()) {
                    return default(T); // by convention
                }
                T item = _asStack.First.Value;
                Remove(item);
                return item;
            }

            public void Push(T item) {
                Remove(item);
                _asMap[item] = _asStack.AddFirst(item);
            }
        }

        private class ImageHolder {
            private readonly ImageCacheManager _imageCacheManager;

            public ImageHolder(
                ImageCacheManager imageCacheManager,
                string location, string fileName) {
                _imageCacheManager = imageCacheManager;
                Location = location;
                FileName = fileName;
            }

            public string Location { get; private set; }

            public string FileName { get; private set; }

            public Status Status { get; set; }

            public Bitmap Bitmap { get; private set; }

            /// <summary>
            /// Status changes before the send, so a Get arriving while the request is out leaves
            /// the holder alone. It is called under the manager's lock from CheckForWork.
            /// </summary>
            public void SendNow() {
                Status = Status.SentToServer;
                _imageCacheManager._sendManager.SendMessage(
                    TalkWithServer.CreateMessage(
                    "command", "download",
                    "location", Location,
                    "file", FileName
                    ),
                    Response, false, null);
            }

            /// <summary>
            /// The slot is returned first in both branches. A null body sets Status back to New so
            /// that ReAdd's call to Get queues it again at normal priority and resends when a slot
            /// is free. If decoding throws, Bitmap stays null but Status is already Ready, so the
            /// image is not requested again.
            /// </summary>
            private void Response(byte[] body, object unused) {
                lock (_imageCacheManager._mutex) {
                    _imageCacheManager._requestsAvailable++;
                }
                if (body == null) {
                    Status = Status.New;
                    _imageCacheManager.ReAdd(Location, FileName);
                } else {
                    Status = Status.Ready;
                    try {
                        MemoryStream memoryStream = new MemoryStream(body);
                        Bitmap = (Bitmap)Image.FromStream(memoryStream);
                    } catch { }
                    _imageCacheManager.ReportSoon();
                    _imageCacheManager.CheckForWork();
                }
            }
        }

        private void ReAdd(string location, string fileName) {
            bool setTime = false;
            Get(location, fileName, false, setTime);
        }
        
        /// <summary>
        /// Default struct equality compares both string fields by value, so equal folder and file
        /// name pairs find the same holder.
        /// </summary>
        private struct Key { 
            public string Location, FileName;
        }
        
        readonly private object _mutex = new object();

        /// <summary>
        /// With 50 free slots and 60 queued images, 50 are sent and the other 10 wait until replies
        /// free slots.
        /// </summary>
        private void CheckForWork() {
            lock(_mutex) {
                while (_requestsAvailable > 0) {
                    if (!_normal.Empty()) {
                        SendNow(_normal.Pop());
                    } else if (!_lowPriority.Empty()) {
                        SendNow(_lowPriority.Pop());
                    } else {
                        break;
                    }
                }
            }
        }

        private void SendNow(ImageHolder imageHolder) {
            _requestsAvailable--;
            imageHolder.SendNow();
        }

        private enum Status { New, LocalQueue, SentToServer, Ready };


        /// <summary>
        /// While a callback is queued, later completions do not queue another, so a burst of
        /// finished images raises few events.
        /// </summary>
        volatile private bool _reportIsPending = false;

        private void ReportSoon() {
            lock(_mutex) {
                if(!_reportIsPending) {
                    _reportIsPending = true;
                    ThreadPool.QueueUserWorkItem(ReportSoonCallback);
                }
            }
        }

        /// <summary>
        /// The flag is cleared before the event is raised, so an image finishing during a handler
        /// queues a fresh report. The handler is copied to a local so an unsubscribe between the
        /// check and the call cannot leave it null.
        /// </summary>
        private void ReportSoonCallback(object unused) {
            Thread.Sleep(0); // if more than one icon is fulfilled at exactly the same microsecond, let's only send one message instead of many.
            lock(_mutex) {
                _reportIsPending = false;
            }
            CachedImageAvailable cachedImageAvailable = CachedImageAvailable;
            if (null != cachedImageAvailable) {
                cachedImageAvailable();
            }
        }
    }
}
