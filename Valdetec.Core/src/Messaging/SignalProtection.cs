using System.Security.Cryptography;

using Valdetec.Core.Secrets;

namespace Valdetec.Core.Messaging;
