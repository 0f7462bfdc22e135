/*
 * Models a nuclear burst from yield, ambient pressure, burst height and atmosphere top. The
 * constructor derives fixed fireball, cloud and timing scales, then steps the shock front outward
 * to build a time-to-radius table. Pressure queries scale distance by charge mass and ambient
 * pressure before calling NukeMath.KinneyRatio. ShockRadius and TimeForRadius interpolate that
 * table in either direction, while the thermal and fireball methods are closed-form curves in
 * time. Below 0.5 kPa ambient the burst is exospheric: blast outputs are zero and the table holds
 * a single point.
 */
namespace MM3Nuke {
public class NukeBlast {
 public readonly double YieldKt, EnergyJ, AmbientKPa;
 public readonly double BurstHeight;
 public readonly bool SurfaceBurst, Exo;
 public readonly float Rmax,Tms,Tmax,Tmin,Htop,Hcenter,BvFinal,RcapFinal,Tau;
 public readonly float WScale;
 public readonly double ThermalFraction,TGround;
 private readonly double blastKgCbrt,pressureScaleCbrt;
 private readonly double[] ts,rs; private readonly int count; private readonly double soundSpeed=340;
 public NukeBlast(double yieldKt,double ambientKPa,double burstHeight,double atmosphereTop){
  YieldKt=System.Math.Max(0.001,yieldKt); EnergyJ=YieldKt*4.184e12;
  AmbientKPa=System.Math.Max(0,ambientKPa); Exo=AmbientKPa<0.5;
  double W=YieldKt;
  WScale=(float)System.Math.Pow(W,1.0/3.0);
  // Lower ambient pressure widens the reach by the cube root of the pressure ratio, clamped to
  // 1..6. For example, at one eighth of sea-level pressure the factor is 2.
  double growth=Exo?6:System.Math.Min(6,System.Math.Max(1,System.Math.Pow(NukeMath.SeaLevelKPa/AmbientKPa,1.0/3.0)));
  double reach=55*System.Math.Pow(W,0.4)*growth;
  // Bursts lower than 12% of reach count as surface bursts: their height becomes 0 and Rmax grows
  // by 1.26.
  SurfaceBurst=burstHeight<0.12*reach;
  BurstHeight=SurfaceBurst?0:burstHeight;
  Rmax=(float)(SurfaceBurst?reach*1.26:reach);
  Tms=(float)System.Math.Max(0.15,10*System.Math.Pow(W/1000,0.4));
  Tmax=(float)(0.0417*System.Math.Pow(W,0.44));
  Tmin=(float)System.Math.Min(0.0025*System.Math.Sqrt(W),0.25*Tmax);
  ThermalFraction=Exo?0.6:(SurfaceBurst?0.18:0.35);
  double blastKg=0.5*W*1e6*(SurfaceBurst?1.8:1.0);
  blastKgCbrt=System.Math.Pow(blastKg,1.0/3.0);
  pressureScaleCbrt=System.Math.Pow(System.Math.Max(AmbientKPa,0.01)/NukeMath.SeaLevelKPa,1.0/3.0);
  double ht=6000*System.Math.Pow(W,0.18);
  if(atmosphereTop>0) ht=System.Math.Min(ht,0.55*atmosphereTop);
  Htop=(float)System.Math.Max(ht,BurstHeight+2.5*Rmax);
  Hcenter=0.78f*Htop;
  BvFinal=0.3f*Htop;
  RcapFinal=(float)System.Math.Max(1.4*Rmax,1300*System.Math.Pow(W,0.32));
  Tau=(float)(45*System.Math.Pow(W/335.0,0.12));
  var tl=new System.Collections.Generic.List<double>(30000);
  var rl=new System.Collections.Generic.List<double>(30000);
  if(!Exo){
   double t=0; double r=System.Math.Max(1,0.02*Rmax);
   tl.Add(0);rl.Add(r);
   // Integration stops at 1500 s or 200000 samples. Each step is at most 0.05 s and moves the
   // front at most 1% of r. Because shock speed is positive, both arrays rise strictly, which the
   // binary searches below rely on.
   while(t<1500 && tl.Count<200000){
    double us=ShockSpeed(r);
    double dt=System.Math.Min(0.05,0.01*r/us);
    r+=us*dt; t+=dt;
    tl.Add(t); rl.Add(r);
   }
  } else { tl.Add(0); rl.Add(0); }
  ts=tl.ToArray();rs=rl.ToArray();count=ts.Length;
  TGround=(SurfaceBurst||Exo)?0:TimeForRadius(BurstHeight);
 }
 private double ShockSpeed(double r){
  double over=OverpressureFree(r);
  return soundSpeed*System.Math.Sqrt(1+0.857*over/System.Math.Max(AmbientKPa,0.01));
 }
 public double OverpressureFree(double d){
  if(Exo) return 0;
  double Z=System.Math.Max(d,0.1)*pressureScaleCbrt/blastKgCbrt;
  return NukeMath.KinneyRatio(Z)*AmbientKPa;
 }
 public double Overpressure(double d,bool groundTarget){
  // For air bursts, pressure at ground targets is multiplied by 1.6.
  return OverpressureFree(d)*((groundTarget&&!SurfaceBurst)?1.6:1.0);
 }
 public double DynamicPressure(double dp){
  double p0=System.Math.Max(AmbientKPa,0.01);
  return 2.5*dp*dp/(7*p0+dp);
 }
 public double PositivePhase(double d){
  double Z=d/(blastKgCbrt*10.0);
  return System.Math.Max(0.1,System.Math.Min(6.0,0.25*WScale*(0.6+0.4*System.Math.Min(Z,2.0))));
 }
 public double ShockRadius(double t){
  if(Exo || t<=0) return 0;
  // Past the last sample, the front is extrapolated at sound speed.
  if(t>=ts[count-1]) return rs[count-1]+(t-ts[count-1])*soundSpeed;
  int a=0,b=count-1;
  // The search keeps ts[a] <= t < ts[b], then interpolates linearly between the two samples.
  while(b-a>1){int m=(a+b)>>1; if(ts[m]<=t) a=m; else b=m;}
  double f=(t-ts[a])/System.Math.Max(1e-9,ts[b]-ts[a]);
  return rs[a]+(rs[b]-rs[a])*f;
 }
 public double TimeForRadius(double r){
  if(Exo) return double.PositiveInfinity;
  if(r<=rs[0]) return 0;
  if(r>=rs[count-1]) return ts[count-1]+(r-rs[count-1])/soundSpeed;
  int a=0,b=count-1;
  while(b-a>1){int m=(a+b)>>1; if(rs[m]<=r) a=m; else b=m;}
  double f=(r-rs[a])/System.Math.Max(1e-9,rs[b]-rs[a]);
  return ts[a]+(ts[b]-ts[a])*f;
 }
 public double RadiusForPressure(double kPa,bool groundTarget){
  if(Exo) return 0;
  // Geometric bisection between 1 m and 2e6 m, run for 60 rounds, keeps lo as a distance where
  // overpressure still reaches kPa. It returns 0 if even 1 m falls short.
  double lo=1,hi=2.0e6;
  if(Overpressure(lo,groundTarget)<kPa) return 0;
  for(int i=0;i<60;i++){
   double mid=System.Math.Sqrt(lo*hi);
   if(Overpressure(mid,groundTarget)>=kPa) lo=mid; else hi=mid;
  }
  return lo;
 }
 public double GroundRangeForPressure(double kPa){
  double R=RadiusForPressure(kPa,true);
  // Converts slant radius to ground range by Pythagoras with the burst height. The result is 0
  // until the sphere reaches the ground.
  if(R<=BurstHeight) return 0;
  return System.Math.Sqrt(R*R-BurstHeight*BurstHeight);
 }
 public double GroundRange(double t){
  double r=ShockRadius(t);
  if(SurfaceBurst) return r;
  if(r<=BurstHeight) return 0;
  return System.Math.Sqrt(r*r-BurstHeight*BurstHeight);
 }
 public double ThermalFluence(double d){
  d=System.Math.Max(d,10.0);
  // Transmission decays as exp(-d/60 km). The energy is spread over a sphere, with d floored at 10
  // m.
  double trans=Exo?1.0:System.Math.Exp(-d/60000.0);
  return EnergyJ*ThermalFraction*trans/(4*System.Math.PI*d*d);
 }
 public double ThermalPulse(double t){
  double x=t/Tmax;
  if(x<=0||x>15) return 0;
  // The curve peaks at x=1, where 2x²/(1+x⁴) equals 1. It is cut to zero beyond 15·Tmax.
  return 2*x*x/(1+x*x*x*x)/(Tmax*2.2214);
 }
 public float Luminosity(float t){
  if(t<0) return 0;
  // A Gaussian prompt flash centred at 0.25·Tmin is combined with the fireball curve by taking the
  // larger of the two.
  float x=(t-0.25f*Tmin)/(0.35f*Tmin);
  float prompt=UnityEngine.Mathf.Exp(-x*x);
  float x2=t/Tmax;
  float fire=2*x2*x2/(1+x2*x2*x2*x2);
  return UnityEngine.Mathf.Max(prompt,fire);
 }
 public float FireballRadius(float t){
  if(t<=0) return 0.02f*Rmax;
  float r0=0.5f*Rmax, rb=0.84f*Rmax;
  float t0=UnityEngine.Mathf.Max(0.0001f,Tmin), tb=UnityEngine.Mathf.Max(1.5f*t0,Tmax), te=UnityEngine.Mathf.Max(1.5f*tb,Tms);
  // The radius reaches 0.5·Rmax at t0, then 0.84·Rmax at tb, then Rmax at te. Between these points
  // it is interpolated in log-time, so at √(t0·tb) it equals √(r0·rb). After te it grows slowly,
  // capped at 1.15·Rmax.
  if(t<t0) return UnityEngine.Mathf.Max(0.02f*Rmax,r0*UnityEngine.Mathf.Pow(t/t0,0.4f));
  if(t<tb) return r0*UnityEngine.Mathf.Pow(rb/r0,UnityEngine.Mathf.Log(t/t0)/UnityEngine.Mathf.Log(tb/t0));
  if(t<te) return rb*UnityEngine.Mathf.Pow(Rmax/rb,UnityEngine.Mathf.Log(t/tb)/UnityEngine.Mathf.Log(te/tb));
  return Rmax*UnityEngine.Mathf.Min(1.15f,1+0.03f*(t/te-1f));
 }
 public float FireballKelvin(float t){
  if(t<=0) return 9000f;
  // Temperature falls from 9000 K toward 800 K. At t = 0.9·Tms it is 800 + 4100 = 4900 K.
  return 800f+8200f/(1+UnityEngine.Mathf.Pow(t/(0.9f*Tms),1.3f));
 }
}
}
