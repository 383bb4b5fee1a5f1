/*
 * Holds the result of a put-setting request as plain mutable properties, each reading and writing
 * its own private field with no checks. Only the constructor sets a value, marking the status as
 * Undefined; every other member keeps its type's default until a caller assigns it.
 */
namespace Ixtelin.Storage {
    using System;
    using System.Collections.Generic;
    
    
    public class PutSettingResponse {
        
        private string path;
        
        private string name;
        
        private string data;
        
        /// <summary>
        /// Stays at default(DateTime), which is DateTime.MinValue with Kind Unspecified, until a
        /// caller assigns it.
        /// </summary>
        private System.DateTime updateTime;
        
        private int encoding;
        
        private int responseCode;
        
        private string responseMessage;
        
        private SettingStatus status;
        
        /// <summary>
        /// The constructor does not create this list, so it is null until ErrorCodes is set.
        /// </summary>
        private System.Collections.Generic.List<string> errorCodes;
        
        public string Path {
            get {
                return this.path;
            }
            set {
                this.path = value;
            }
        }
        
        public string Name {
            get {
                return this.name;
            }
            set {
                this.name = value;
            }
        }
        
        public string Data {
            get {
                return this.data;
            }
            set {
                this.data = value;
            }
        }
        
        public System.DateTime UpdateTime {
            get {
                return this.updateTime;
            }
            set {
                this.updateTime = value;
            }
        }
        
        public int Encoding {
            get {
                return this.encoding;
            }
            set {
                this.encoding = value;
            }
        }
        
        public int ResponseCode {
            get {
                return this.responseCode;
            }
            set {
                this.responseCode = value;
            }
        }
        
        public string ResponseMessage {
            get {
                return this.responseMessage;
            }
            set {
                this.responseMessage = value;
            }
        }
        
        public Ixtelin.Storage.SettingStatus Status {
            get {
                return this.status;
            }
            set {
                this.status = value;
            }
        }
        
        /// <summary>
        /// The getter hands out the stored list itself, so a caller that adds to it changes this
        /// response too.
        /// </summary>
        public System.Collections.Generic.List<string> ErrorCodes {
            get {
                return this.errorCodes;
            }
            set {
                this.errorCodes = value;
            }
        }
        
        /// <summary>
        /// Status is set to Undefined through its property, so code that reads the status sees that
        /// value instead of the enum's default when no outcome has been recorded.
        /// </summary>
        public PutSettingResponse() {
            this.Status = Ixtelin.Storage.SettingStatus.Undefined;
        }
    }
}
