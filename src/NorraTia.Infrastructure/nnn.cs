global using System;
global using System.IO;
global using Microsoft.EntityFrameworkCore;
global using Microsoft.EntityFrameworkCore.Diagnostics;
global using Microsoft.EntityFrameworkCore.Infrastructure;
global using Microsoft.EntityFrameworkCore.SqlServer.Infrastructure;
global using Microsoft.EntityFrameworkCore.Storage;
