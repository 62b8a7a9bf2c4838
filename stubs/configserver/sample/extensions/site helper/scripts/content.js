console.log("site helper");
