/*
 * Defines an abstract base for chat participants that keeps identity, credentials, role, session
 * state and display settings in protected fields behind public properties. Username and password
 * have no setters, so outside code can only supply them through the three-argument constructor,
 * while the other fields stay writable after construction. Both constructors take a user type, so
 * the INVALID initializer is replaced as soon as a constructor body runs. A new instance starts
 * with id and token 0, empty strings and state CLOSED.
 */
namespace Common.Chat
{
    public abstract class SysUser
    {
        /// <summary>
        /// INVALID is pinned at -1, so the following members take 0 through 4 in declaration order,
        /// for example PERFORMER is 0 and STUDIO is 4.
        /// </summary>
        public enum USER_TYPE : int
        {
            INVALID = -1,
            PERFORMER,
            CUSTOMER,
            MONITOR,
            MANAGER,
            STUDIO
        }

        /// <summary>
        /// Values are explicit so the numeric form stays fixed; CLOSED, at -1, is the starting
        /// state of every instance.
        /// </summary>
        public enum USER_STATE : int
        {
            CLOSED		= -1,
            IN_OPEN		= 0,
            ON_BREAK	= 1,
            IN_SHOW		= 2,
            IN_FAKE_SHOW= 3
        }

        /// <summary>
        /// Leaves username and password empty; with no setters, only derived code writing the
        /// protected fields can give such a user credentials.
        /// </summary>
        protected SysUser(USER_TYPE userType)
        {
            this.userType = userType;
        }

        protected SysUser(string username, string password, USER_TYPE userType)
        {
            this.username = username;
            this.password = password;
            this.userType = userType;
        }

        #region Props
        protected int id = 0;
        public int Id
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// Backing field for the Token property declared further down; it starts at 0 and has no
        /// relation to the Id field above.
        /// </summary>
        protected int token = 0;
        protected string name = "";
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        protected string email = "";
        public string Email
        {
            get { return email; }
            set { email = value; }
        }

        protected string username = "";
        public string Username
        {
            get { return username; }
        }

        protected string password = "";
        public string Password
        {
            get { return password; }
        }

        protected USER_TYPE userType = USER_TYPE.INVALID;
        public USER_TYPE UserType
        {
            get { return userType; }
            set { userType = value; }
        }

        protected USER_STATE userState = USER_STATE.CLOSED;
        public USER_STATE UserState
        {
            get { return userState; }
            set { userState = value; }
        }

        /// <summary>
        /// The default color is six hex digits with no leading # sign, and any value may be
        /// assigned through the setter.
        /// </summary>
        protected string fontColor = "D2D2D2";
        public string FontColor
        {
            get { return fontColor; }
            set { fontColor = value; }
        }

        public int Token
        {
            get { return token; }
            set { token = value; }
        }

        protected string nickname = "";
        public string Nickname
        {
            get { return nickname; }
            set { nickname = value; }
        }

        protected string ip = "";
        public string Ip
        {
            get { return ip; }
            set { ip = value; }
        }

        protected string webserviceKey = "";
        public string WebserviceKey
        {
            get { return webserviceKey; }
            set { webserviceKey = value; }
        }
        #endregion
    }
}
