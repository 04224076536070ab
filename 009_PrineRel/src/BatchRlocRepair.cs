namespace PrineRel;
