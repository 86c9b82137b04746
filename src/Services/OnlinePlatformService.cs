using System;
using System.Collections.Generic;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    public class OnlinePlatformService
    {
        public OnlinePlatformCache LoadCache()
        {
            throw new NotImplementedException();
        }

        public void SaveCache(OnlineAboutDto about, List<OnlineContactDto> contacts)
        {
            throw new NotImplementedException();
        }
    }
}
