/*
 * Decodes a clip into 640x360 32-bit frames through raw Media Foundation COM calls, and encodes
 * frames back to a file. Load asks a source reader for an uncompressed type and letterboxes each
 * sample into a 640x360 bitmap. It stores the pixel bytes at the frame slot the sample's timestamp
 * gives, up to 240 slots. Save sets matching input and output types on a sink writer, runs each
 * frame through grade and writes it with 24 fps timing. Neither method calls MFStartup.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Drawing.Imaging; using System.Runtime.InteropServices;
class MF{
 [DllImport("mfplat")] public static extern int MFStartup(int v,int options); [DllImport("mfplat")] public static extern int MFShutdown();
 [DllImport("mfplat")] static extern int MFCreateAttributes(out IntPtr a,int n);
 [DllImport("mfplat")] static extern int MFCreateMediaType(out IntPtr p);
 [DllImport("mfplat")] static extern int MFCreateSample(out IntPtr p);
 [DllImport("mfplat")] static extern int MFCreateMemoryBuffer(int n,out IntPtr p);
 [DllImport("mfreadwrite",CharSet=CharSet.Unicode,ExactSpelling=true)] static extern int MFCreateSourceReaderFromURL(string file,IntPtr attr,out IntPtr r);
 [DllImport("mfreadwrite",CharSet=CharSet.Unicode,ExactSpelling=true)] static extern int MFCreateSinkWriterFromURL(string file,IntPtr stream,IntPtr attr,out IntPtr r);
 delegate int Key(IntPtr p,ref Guid key,ref Guid value); delegate int Num(IntPtr p,ref Guid key,int value); delegate int Big(IntPtr p,ref Guid key,long value);
 delegate int TypeGet(IntPtr p,int i,out IntPtr mt); delegate int TypeSet(IntPtr p,int i,IntPtr reserve,IntPtr mt); delegate int Get(IntPtr p,ref Guid key,out long value);
 delegate int Read(IntPtr p,int i,int f,out int actual,out int flags,out long t,out IntPtr sample); delegate int Simple(IntPtr p); delegate int BufferGet(IntPtr p,out IntPtr b);
 delegate int Lock(IntPtr b,out IntPtr ptr,out int max,out int len); delegate int SetLength(IntPtr p,int len); delegate int Add(IntPtr p,IntPtr mt,out int i);
 delegate int SetIn(IntPtr p,int i,IntPtr mt,IntPtr options); delegate int Attach(IntPtr p,IntPtr b); delegate int SetTime(IntPtr p,long t); delegate int Write(IntPtr p,int i,IntPtr sample);
 const string dim="1652c33d-d6b2-4012-b834-72030849a37d",rate="c459a2e8-3d2c-4e44-b132-fee5156c7bb0";
 /// <summary>
 /// Reads the object's vtable pointer, then the function pointer at slot i in 8-byte slots, and
 /// wraps it as delegate T. A wrong slot number or signature calls a different method.
 /// </summary>
 static T V<T>(IntPtr p,int i) where T:class{return Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(p),8*i),typeof(T)) as T;}
 /// <summary>
 /// Any negative HRESULT becomes an exception, so a failed call unwinds through the callers'
 /// finally blocks, which release what was acquired.
 /// </summary>
 static void OK(int hr){if(hr<0)Marshal.ThrowExceptionForHR(hr);}
 static void Free(IntPtr p){if(p!=IntPtr.Zero)Marshal.Release(p);}
 static void Set(IntPtr p,string k,string v){Guid a=new Guid(k),b=new Guid(v);OK(V<Key>(p,24).Invoke(p,ref a,ref b));}
 static void N(IntPtr p,string k,int n){Guid a=new Guid(k);OK(V<Num>(p,21).Invoke(p,ref a,n));}
 /// <summary>
 /// Puts x in the high 32 bits and y in the low 32, so 640,360 gives (640&lt;&lt;32)|360. Load
 /// unpacks sizes the same way.
 /// </summary>
 static void Pair(IntPtr p,string k,int x,int y){Guid a=new Guid(k);OK(V<Big>(p,22).Invoke(p,ref a,((long)x<<32)|(uint)y));}
 /// <summary>
 /// With full false only the first two attributes are set, so size and rate come from the source.
 /// Save passes full for both types so they agree on 640x360 at 24/1.
 /// </summary>
 static void Format(IntPtr p,bool mp4,bool full){Set(p,"48eba18e-f8c9-4687-bf11-0a74c9f96a8f","73646976-0000-0010-8000-00aa00389b71");Set(p,"f7e34c9a-42e8-4714-b74b-cb29d72c35e5",(mp4?"34363248":"00000016")+"-0000-0010-8000-00aa00389b71");if(!full)return;Pair(p,dim,640,360);Pair(p,rate,24,1);Pair(p,"c6376a1e-8d0a-4027-be45-6d9a0ad39bb6",1,1);N(p,"e2724bb8-e676-4806-b4b2-a8d6efb44ccd",2);if(mp4)N(p,"20332624-fb0d-4d9e-bd0d-cbf6786c102e",2400000);else N(p,"644b4e48-1e02-4516-b0eb-c01ca9d49ac6",2560);}
 /// <summary>
 /// Stops at 240 frames or 3000 reads. A sample's slot is round((t-first)*2.4e-6)+1, with
 /// 10,000,000 time units per second as in Save. A sample 0.5 s after the first gives 12+1=13, so
 /// its picture fills every empty slot up to 13, and a sample whose slot is already filled is
 /// skipped. After a type change, a buffer up to 128 pixels wider or taller only changes the
 /// stride, and the image stays sw by sh.
 /// </summary>
 public static List<byte[]> Load(string file){var a=new List<byte[]>();IntPtr at=IntPtr.Zero,r=IntPtr.Zero,mt=IntPtr.Zero,mtNew=IntPtr.Zero;try{OK(MFCreateAttributes(out at,1));N(at,"fb394f3d-ccf1-42ee-bbb3-f9b845d5681d",1);OK(MFCreateSourceReaderFromURL(file,at,out r));OK(MFCreateMediaType(out mt));Format(mt,false,false);OK(V<TypeSet>(r,7).Invoke(r,-4,IntPtr.Zero,mt));OK(V<TypeGet>(r,6).Invoke(r,-4,out mtNew));Guid ds=new Guid(dim);long size;OK(V<Get>(mtNew,8).Invoke(mtNew,ref ds,out size));int sw=(int)(size>>32),sh=(int)size,stride=sw;if(sw<2||sh<2||sw>4096||sh>4096)throw new Exception("Choose a video up to 4096 pixels per side.");long first=0;for(int i=0;i<3000&&a.Count<240;i++){int actual,flags;long t;IntPtr sample=IntPtr.Zero,buf=IntPtr.Zero;try{OK(V<Read>(r,9).Invoke(r,-4,0,out actual,out flags,out t,out sample));if((flags&2)!=0)break;if((flags&0x20)!=0){Free(mtNew);mtNew=IntPtr.Zero;OK(V<TypeGet>(r,6).Invoke(r,-4,out mtNew));OK(V<Get>(mtNew,8).Invoke(mtNew,ref ds,out size));if(size!=((((long)sw)<<32)|sh)){if((size>>32)<sw||(size>>32)>sw+128||((int)size)<sh||((int)size)>sh+128)throw new Exception("Variable resolution is unsupported.");stride=(int)(size>>32);}}if((flags&1)!=0)throw new Exception("Changing video format is not supported.");if(sample==IntPtr.Zero)continue;if(a.Count==0)first=t;int need=(int)Math.Min(240,Math.Round((t-first)*2.4e-6)+1);if(need<=a.Count)continue;OK(V<BufferGet>(sample,41).Invoke(sample,out buf));IntPtr p;int mx,len;OK(V<Lock>(buf,3).Invoke(buf,out p,out mx,out len));try{if(len<stride*sh*4)throw new Exception("Unsupported video stride.");
// Wraps the locked memory with rows stride*4 bytes apart. It is disposed before the unlock in the
// finally runs.
using(Bitmap raw=new Bitmap(sw,sh,stride*4,PixelFormat.Format32bppRgb,p))
using(Bitmap f=new Bitmap(640,360,PixelFormat.Format32bppRgb)){
// Scales by the smaller ratio and centres the picture on black. For a 1440x1080 source k is 1/3,
// so a 480x360 image is drawn at x=80.
using(Graphics g=Graphics.FromImage(f)){g.Clear(Color.Black);float k=Math.Min(640f/sw,360f/sh);g.DrawImage(raw,new RectangleF((640-sw*k)/2,(360-sh*k)/2,sw*k,sh*k),new RectangleF(0,0,sw,sh),GraphicsUnit.Pixel);}
// The same array fills every slot it covers, so a grade that changes its input in place changes
// every copy of that frame.
BitmapData d=f.LockBits(new Rectangle(0,0,640,360),ImageLockMode.ReadOnly,PixelFormat.Format32bppRgb);var frame=new byte[640*4*360];Marshal.Copy(d.Scan0,frame,0,frame.Length);f.UnlockBits(d);while(a.Count<need)a.Add(frame);}}finally{V<Simple>(buf,4).Invoke(buf);}}finally{Free(buf);Free(sample);}}if(a.Count==0)throw new Exception("No video frames found.");return a;}finally{Free(mtNew);Free(mt);Free(r);Free(at);}}
 /// <summary>
 /// The slot-5 call comes after both types are set and before any write, and the slot-11 call comes
 /// after the last write. Each duration is the difference of consecutive start times, so durations
 /// alternate between 416,666 and 416,667 and never drift. With 240 frames, frame 120 reports 50.
 /// </summary>
 public static void Save(string file,List<byte[]> src,Func<byte[],byte[]> grade,Action<int> progress){IntPtr w=IntPtr.Zero,mt=IntPtr.Zero,inMt=IntPtr.Zero;try{OK(MFCreateSinkWriterFromURL(file,IntPtr.Zero,IntPtr.Zero,out w));OK(MFCreateMediaType(out mt));Format(mt,true,true);int idx;OK(V<Add>(w,3).Invoke(w,mt,out idx));OK(MFCreateMediaType(out inMt));Format(inMt,false,true);OK(V<SetIn>(w,4).Invoke(w,idx,inMt,IntPtr.Zero));OK(V<Simple>(w,5).Invoke(w));for(int i=0;i<src.Count;i++){var f=grade(src[i]);IntPtr s=IntPtr.Zero,b=IntPtr.Zero;try{OK(MFCreateMemoryBuffer(f.Length,out b));IntPtr p;int a,l;OK(V<Lock>(b,3).Invoke(b,out p,out a,out l));try{Marshal.Copy(f,0,p,f.Length);}finally{V<Simple>(b,4).Invoke(b);}OK(V<SetLength>(b,6).Invoke(b,f.Length));OK(MFCreateSample(out s));OK(V<Attach>(s,42).Invoke(s,b));OK(V<SetTime>(s,36).Invoke(s,((long)i)*10000000/24));OK(V<SetTime>(s,38).Invoke(s,((long)(i+1))*10000000/24-((long)i)*10000000/24));OK(V<Write>(w,6).Invoke(w,idx,s));progress((i+1)*100/src.Count);}finally{Free(s);Free(b);}}OK(V<Simple>(w,11).Invoke(w));}finally{Free(inMt);Free(mt);Free(w);}}
}
